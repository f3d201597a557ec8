using System.Globalization;
using System.Text.Json.Nodes;

namespace Evrerel.ImportExport;

/// <summary>
/// A field written to an export file, with the header it is written under.
/// </summary>
public class ExportColumn
{
    /// <summary>
    /// With no field type, the type is taken from the element type's property.
    /// </summary>
    public ExportColumn(string fieldName, Type elementType, Type fieldType, string columnName)
    {
        FieldName = fieldName;
        FieldType = fieldType ?? elementType?.GetProperty(fieldName)?.PropertyType;
        Column = new Column { ColumnName = columnName };
    }

    public string FieldName { get; }

    public Type FieldType { get; }

    public Column Column { get; }

    /// <summary>
    /// The record's property value; for a JsonObject row the value under FieldName, converted to
    /// FieldType when that is known.
    /// </summary>
    public object GetValue(object item)
    {
        if (item is JsonObject json)
        {
            var node = json[FieldName];
            if (node == null || FieldType == null)
            {
                return node?.ToString();
            }
            return Convert.ChangeType(node.ToString(), Nullable.GetUnderlyingType(FieldType) ?? FieldType, CultureInfo.InvariantCulture);
        }
        return item.GetType().GetProperty(FieldName)?.GetValue(item);
    }
}
