namespace Evrerel.ImportExport;

/// <summary>
/// The cells of one line or sheet row, read by 0-based position or by column name.
/// </summary>
public class Row
{
    private readonly Cell[] _cells;
    public Row(Cell[] cells)
    {
        _cells = cells;
    }

    /// <summary>
    /// The cell at the 0-based position, or null past the end.
    /// </summary>
    public Cell this[int index] => index >= 0 && index < _cells.Length ? _cells[index] : null;

    /// <summary>
    /// The first cell with the column name, or null.
    /// </summary>
    public Cell this[string columnName] => _cells.FirstOrDefault(f => f.ColumnName == columnName);
}
