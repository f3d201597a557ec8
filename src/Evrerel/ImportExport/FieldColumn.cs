namespace Evrerel.ImportExport;

/// <summary>
/// A field filled on import from the file column of the same header name or Index.
/// </summary>
public class FieldColumn
{
    /// <summary>
    /// With no field type, the type is taken from the element type's property.
    /// </summary>
    public FieldColumn(string fieldName, Type elementType, Type fieldType, string columnName)
    {
        FieldName = fieldName;
        FieldType = fieldType ?? elementType?.GetProperty(fieldName)?.PropertyType;
        Column = new Column { ColumnName = columnName };
    }

    public string FieldName { get; }

    public Type FieldType { get; }

    public Column Column { get; }

    /// <summary>
    /// Taken when the column is missing from the file.
    /// </summary>
    public object DefaultValue { get; set; }

    /// <summary>
    /// Converts a cell value before it is set.
    /// </summary>
    public Func<object, object> FieldConvert { get; set; }

    /// <summary>
    /// Sets the property FieldName of the record.
    /// </summary>
    public void SetValue(object obj, object value)
    {
        obj.GetType().GetProperty(FieldName).SetValue(obj, value);
    }
}
