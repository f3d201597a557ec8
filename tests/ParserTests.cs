/*
 * Checks the header and first-data-row rules of each parser, and reading by column name or by
 * position, for csv, txt and xlsx.
 */
using Xunit;
using static Evrerel.ImportExport.Tests.TestData;

namespace Evrerel.ImportExport.Tests;

public class ParserTests
{
    [Theory]
    [InlineData("csv")]
    [InlineData("txt")]
    [InlineData("xlsx")]
    public void Parse_HeaderAndDataRowRules(string ext)
    {
        var parser = Service().GetFileParser(ext);
        var data = File(ext, People);
        var columns = TestData.Columns().ToList<FieldColumn>();
        // The Age column is renamed so that, with no header row, cells are named 年龄.
        columns[1].Column.ColumnName = "年龄";

        Assert.Equal("【数据开始行】必须大于【标题行】", Assert.Throws<Exception>(() => parser.Parse(new MemoryStream(data), 2, 1)).Message);
        Assert.Equal("【标题】行不存在时，必须定义导入列", Assert.Throws<Exception>(() => parser.Parse(new MemoryStream(data), 0)).Message);
        Assert.Equal("标题行不能为空", Assert.Throws<Exception>(() => parser.Parse(new MemoryStream(File(ext, new object[0], People[1])))).Message);
        var rows = parser.Parse(new MemoryStream(data), 0, 0, null, columns);
        Assert.Equal(3, rows.Count);
        Assert.Equal(("年龄", "30", 2), (rows[1]["年龄"].ColumnName, rows[1]["年龄"].Value.ToString(), rows[1]["年龄"].Row));
        Assert.Null(rows[1][9]);
    }
}
