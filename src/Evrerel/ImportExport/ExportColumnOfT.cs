namespace Evrerel.ImportExport;

/// <summary>
/// An export column over a property of T.
/// </summary>
public class ExportColumn<T> : ExportColumn
{
    public ExportColumn(string fieldName, string columnName) : base(fieldName, typeof(T), null, columnName)
    {
    }
}
