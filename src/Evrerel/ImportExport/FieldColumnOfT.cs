namespace Evrerel.ImportExport;

/// <summary>
/// An import column over a property of T.
/// </summary>
public class FieldColumn<T> : FieldColumn
{
    public FieldColumn(string fieldName, string columnName) : base(fieldName, typeof(T), null, columnName)
    {
    }
}
