namespace Evrerel.ImportExport;

/// <summary>
/// One value read from a file, with its position and the name of its column.
/// </summary>
public class Cell
{
    public Cell(int index, int row, string columnName, object value)
    {
        Column = index + 1;
        Row = row;
        ColumnName = columnName;
        Value = value;
    }

    /// <summary>
    /// The 1-based column, the cell's 0-based index plus one.
    /// </summary>
    public int Column { get; }

    /// <summary>
    /// The 1-based row of the file the cell was read from.
    /// </summary>
    public int Row { get; }

    public string ColumnName { get; }

    public object Value { get; }
}
