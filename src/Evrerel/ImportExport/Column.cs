namespace Evrerel.ImportExport;

/// <summary>
/// Where a field stands in a file: its header name, its 1-based position once known, and
/// whether it is required or skipped.
/// </summary>
public class Column
{
    public string ColumnName { get; set; }

    /// <summary>
    /// The 1-based column; null until the header name has been found.
    /// </summary>
    public int? Index { get; set; }

    /// <summary>
    /// A row without this column fails.
    /// </summary>
    public bool Key { get; set; }

    public bool Ignore { get; set; }
}
