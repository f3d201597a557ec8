/*
 * xUnit tests that drive FileConverterService end to end through the shared TestData helpers. They
 * cover parsing uploads or streams into typed records or JSON objects, choosing a parser by
 * extension, exporting CSV (read back as GB2312), text (UTF-8) and Excel, and building error files
 * from the rows that failed. Records and Table() are shared fixtures: one typed record, and a JSON
 * object holding column metadata plus a one-row table. Each test builds its own service.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NPOI.SS.UserModel;
using Xunit;
using static Evrerel.ImportExport.Tests.TestData;

namespace Evrerel.ImportExport.Tests;

public class FileConverterServiceTests
{
    /// <summary>
    /// This single record is reused by the export and round-trip tests that follow.
    /// </summary>
    private static readonly Person[] Records = { new() { Name = "张三", Age = 30, Birthday = new DateTime(1990, 5, 1), Active = true } };

    private static JsonObject Table() => JsonNode.Parse("""
        {"Columns": [{"Name": "Name"}, {"Name": "Age", "TypeFullName": "System.Int32"}, {"Name": "Active", "TypeFullName": "System.Boolean"}],
         "Table": [{"Name": "张三", "Age": 30, "Active": true}]}
        """).AsObject();

    [Fact]
    public void Register_ResolvesServiceAndGb2312()
    {
        var service = Service();

        Assert.IsType<FileConverterService>(service);
        Assert.Equal(936, Encoding.GetEncoding("GB2312").CodePage);
    }

    [Theory]
    [InlineData("csv")]
    [InlineData("txt")]
    [InlineData("xlsx")]
    public void Parse_UploadIntoRecords_CollectsFailedRows(string ext)
    {
        var service = Service();

        // The good line has one more field than the header, as a trailing separator gives.
        var list = service.Parse(Upload("people." + ext, File(ext, People[0], People[1].Append("").ToArray(), People[2])), Columns(), out var errorRows);

        var person = Assert.Single(list);
        Assert.Equal(("张三", 30, new DateTime(1990, 5, 1), true), (person.Name, person.Age, person.Birthday, person.Active));
        Assert.StartsWith("Age: ", Assert.Single(errorRows, kv => kv.Key == 3).Value);
    }

    [Fact]
    public void Parse_StreamWithChosenParser()
    {
        var service = Service();

        // Passing a stream with an explicitly chosen parser needs no file name.
        var list = service.Parse(new MemoryStream(File("txt", People)), service.GetFileParser("txt"), Columns(), out var errorRows);

        Assert.Equal("张三", Assert.Single(list).Name);
        Assert.Single(errorRows);
    }

    [Theory]
    [InlineData("csv")]
    [InlineData("xlsx")]
    public void Parse_UploadIntoJson_WritesJsonValues(string ext)
    {
        var service = Service();
        var columns = new List<FieldColumn>
        {
            new("Name", null, typeof(string), "Name"),
            new("Age", null, typeof(int), "Age"),
            new("Birthday", null, typeof(DateTime), "Birthday"),
            new("Active", null, typeof(bool), "Active"),
        };

        var json = service.Parse(Upload("people." + ext, File(ext, People)), columns, out var errorRows);

        var row = Assert.Single(json);
        // JSON output keeps the types of the columns: Age becomes a number and Active a JSON true,
        // not strings.
        Assert.Equal(JsonValueKind.Number, row["Age"].GetValueKind());
        Assert.Equal(JsonValueKind.True, row["Active"].GetValueKind());
        Assert.Equal(new DateTime(1990, 5, 1), row["Birthday"].GetValue<DateTime>());
        Assert.Equal(new[] { 3 }, errorRows.Keys);
    }

    [Fact]
    public void GetFileParser_ByLastExtensionIgnoringCase()
    {
        var service = Service();

        // Only the last extension counts, and case is ignored.
        Assert.IsAssignableFrom<IExcelParser>(service.GetFileParser(Upload("Data.Final.XLSX", new byte[1])));
        Assert.IsAssignableFrom<IExcelParser>(service.GetFileParser("xls"));
        Assert.IsAssignableFrom<ITextParser>(service.GetFileParser(Upload("a.Txt", new byte[1])));
        Assert.IsAssignableFrom<ICsvParser>(service.GetFileParser("csv"));
        // A bare name with no dot has no extension, so an upload named "csv" throws even though
        // the string "csv" selects the CSV parser.
        Assert.Equal("Not Supported File Type", Assert.Throws<Exception>(() => service.GetFileParser(Upload("csv", new byte[1]))).Message);
        Assert.Throws<Exception>(() => service.GetFileParser("pdf"));
    }

    [Fact]
    public void ToCsv_RecordsAndJson_InGb2312()
    {
        var service = Service();
        var columns = new List<ExportColumn> { new ExportColumn<Person>("Name", "姓名"), new ExportColumn<Person>("Age", "年龄") };

        // Without explicit columns, the record export writes every property as a header, under its
        // property name.
        Assert.StartsWith("Name,Age,Birthday,Active,Remark,Level\n张三,30,", Gb2312(service.ToCsv(Records)));
        // The JSON table takes its headers from its Columns metadata, and the Boolean column
        // prints as True.
        Assert.Equal("Name,Age,Active\n张三,30,True\n", Gb2312(service.ToCsv(Table())));
        Assert.Equal("姓名,年龄\n张三,30\n", Gb2312(service.ToCsv(Table()["Table"].AsArray(), columns)));
        // A field holding the separator or quotes is wrapped in quotes with each inner quote
        // doubled; false drops the header line.
        Assert.Equal("\"Smith, \"\"Jo\"\"\",30\n", Gb2312(service.ToCsv(new[] { new Person { Name = "Smith, \"Jo\"", Age = 30 } }, columns, false)));
    }

    [Fact]
    public void ToText_RecordsAndJson_InUtf8()
    {
        var service = Service();
        var columns = new List<ExportColumn> { new ExportColumn<Person>("Name", "姓名") };

        // Text export has no header by default, unlike CSV.
        Assert.StartsWith("张三,30,", Encoding.UTF8.GetString(service.ToText(Records)));
        Assert.Equal("张三,30,True\n", Encoding.UTF8.GetString(service.ToText(Table())));
        Assert.Equal("姓名\n张三\n", Encoding.UTF8.GetString(service.ToText(Table()["Table"].AsArray(), columns, true)));
        // A value with an embedded newline is quoted as well, so it stays one field.
        Assert.Equal("\"a,\nb\"\n", Encoding.UTF8.GetString(service.ToText(new[] { new Person { Name = "a,\nb" } }, columns)));
    }

    [Fact]
    public void ToExcel_RecordsAndJson_OpenAgainWithParse()
    {
        var service = Service();

        // Round trip: the record written to xlsx parses back to the same values with no error
        // rows, including the date.
        var records = service.Parse(Upload("out.xlsx", service.ToExcel(Records)), Columns(), out var errorRows);
        var sheet = Sheet(service.ToExcel(Table(), sheetName: "人员"));
        var array = Sheet(service.ToExcel(Table()["Table"].AsArray(), new List<ExportColumn> { new ExportColumn<Person>("Age", "年龄") }));

        Assert.Equal(("张三", 30, new DateTime(1990, 5, 1), true), (records[0].Name, records[0].Age, records[0].Birthday, records[0].Active));
        Assert.Empty(errorRows);
        Assert.Equal("人员", sheet.SheetName);
        // Typed JSON columns land as numeric and boolean cells, not text.
        Assert.Equal(CellType.Numeric, sheet.GetRow(1).GetCell(1).CellType);
        Assert.Equal(CellType.Boolean, sheet.GetRow(1).GetCell(2).CellType);
        Assert.Equal(("年龄", 30d), (array.GetRow(0).GetCell(0).StringCellValue, array.GetRow(1).GetCell(0).NumericCellValue));
    }

    [Fact]
    public void ToFile_ChosenParserReadsOtherParams()
    {
        var service = Service();
        var columns = new List<ExportColumn> { new ExportColumn<Person>("Name", "姓名"), new ExportColumn<Person>("Age", "年龄") };
        // IncludeHeader is given as the string "true", and SpaceRow 1 adds one blank line after
        // each data row, hence the trailing "\n\n" below.
        var otherParams = new Dictionary<string, object> { ["IncludeHeader"] = "true", ["SplitString"] = ";", ["SpaceRow"] = 1, ["SheetName"] = "人员" };

        Assert.Equal("姓名;年龄\n张三;30\n\n", Gb2312(service.ToFile(Records, service.GetFileParser("csv"), columns, otherParams)));
        Assert.Equal("张三,30\n", Encoding.UTF8.GetString(service.ToFile(Records, service.GetFileParser("txt"), columns)));
        Assert.Equal("人员", Sheet(service.ToFile(Records, service.GetFileParser("xlsx"), columns, otherParams)).SheetName);
    }

    [Theory]
    [InlineData("csv")]
    [InlineData("txt")]
    public void ToErrorFile_TextLists_EachFailedRow(string ext)
    {
        var service = Service();
        var file = Upload("people." + ext, File(ext, People));
        service.Parse(file, Columns(), out var errorRows);

        string Decode(byte[] data) => ext == "csv" ? Gb2312(data) : Encoding.UTF8.GetString(data);
        var text = Decode(service.ToErrorFile(file, errorRows));

        Assert.StartsWith("第3行出错，错误：(Age: ", text);
        // The text error file is built from errorRows alone, so an empty stream produces the same
        // output as the original upload.
        Assert.Equal(text, Decode(service.ToErrorFile(new MemoryStream(), service.GetFileParser(ext), errorRows)));
    }

    [Theory]
    [InlineData("xlsx")]
    [InlineData("xls")]
    public void ToErrorFile_Workbook_MarksFailedRow(string ext)
    {
        var service = Service();
        var file = Upload("people." + ext, File(ext, People));
        service.Parse(file, Columns(), out var errorRows);

        var sheet = Sheet(service.ToErrorFile(file, errorRows));
        var fromStream = Sheet(service.ToErrorFile(new MemoryStream(File(ext, People)), service.GetFileParser(ext), errorRows));

        // The workbook keeps its input format, so a .xls upload comes back as an HSSF sheet.
        Assert.Equal(ext == "xls" ? "HSSFSheet" : "XSSFSheet", sheet.GetType().Name);
        Assert.StartsWith("Age: ", sheet.GetRow(2).GetCell(4).StringCellValue);
        Assert.Null(sheet.GetRow(1).GetCell(4));
        Assert.Equal(sheet.GetRow(2).GetCell(4).StringCellValue, fromStream.GetRow(2).GetCell(4).StringCellValue);
    }

    [Fact]
    public void ToExportColumnList_FromQueryableEnumerableAndNonGeneric()
    {
        // The naming function maps each property name to its header; here Age becomes 列Age.
        var generic = Records.AsQueryable().ToExportColumnList(s => "列" + s);
        var enumerable = Records.ToExportColumnList();
        var nonGeneric = ((System.Linq.IQueryable)Records.AsQueryable()).ToExportColumnList();

        Assert.Equal(("Age", "列Age", typeof(int)), (generic[1].FieldName, generic[1].Column.ColumnName, generic[1].FieldType));
        Assert.Equal("Birthday", enumerable[2].Column.ColumnName);
        // The non-generic overload still reads the nullable property type and fetches values by
        // reflection.
        Assert.Equal((typeof(DateTime?), 30), (nonGeneric[2].FieldType, nonGeneric[1].GetValue(Records[0])));
    }

    [Theory]
    [InlineData("csv")]
    [InlineData("txt")]
    [InlineData("xlsx")]
    public void Parse_ColumnWithIndex_TakesThatHeaderField(string ext)
    {
        var service = Service();
        var columns = new List<FieldColumn<Person>>
        {
            new("Name", "Name") { Column = { Index = 1 } },
            new("Age", "Age") { Column = { Index = 2 } },
            new("Remark", "Remark"),
        };

        var list = service.Parse(Upload("p." + ext, File(ext, new object[] { "姓名", "年龄" }, new object[] { "张三", 30 })), columns, out _);

        // Columns with an Index take the header text at that position, so the caller's names are
        // replaced by the file's headers.
        Assert.Equal(("姓名", "年龄"), (columns[0].Column.ColumnName, columns[1].Column.ColumnName));
        Assert.Equal(("张三", 30), (list[0].Name, list[0].Age));
    }

    [Theory]
    [InlineData("csv")]
    [InlineData("xlsx")]
    public void Parse_ErrorRowsKeyedByLineInFile(string ext)
    {
        var service = Service();
        var file = Upload("p." + ext, File(ext, new object[] { "人员" }, People[0], People[2], People[1]));
        var jsonColumns = new List<FieldColumn> { new("Age", null, typeof(int), "Age") };

        service.Parse(file, Columns(), out var errorRows, 2, 3);
        service.Parse(file, jsonColumns, out var jsonErrorRows, 2, 3);

        Assert.Equal(new[] { 3 }, errorRows.Keys);
        Assert.Equal(new[] { 3 }, jsonErrorRows.Keys);
    }

    [Fact]
    public void Parse_MissingColumns_KeyFailsRowByItsOwnName_OthersTakeDefaults()
    {
        var service = Service();
        var file = Upload("p.csv", File("csv", People));
        var columns = Columns();
        columns.Add(new("Remark", "备注") { DefaultValue = "none" });
        columns.Add(new("Level", "级别") { FieldConvert = v => v ?? 7 });
        var keyed = Columns();
        keyed.Add(new("Remark", "Code") { Column = { Key = true } });
        var jsonKeyed = new List<FieldColumn> { new("Name", null, typeof(string), "Name"), new("Code", null, typeof(string), "Code") { Column = { Key = true } } };

        var list = service.Parse(file, columns, out var errorRows);
        var good = Upload("p.csv", File("csv", People[0], People[1]));
        service.Parse(good, keyed, out var keyedErrors);
        service.Parse(good, jsonKeyed, out var jsonKeyedErrors);

        // A column missing from the file takes DefaultValue, and FieldConvert still runs on the
        // null value, turning it into 7.
        Assert.Equal(("none", 7), (list[0].Remark, list[0].Level));
        Assert.StartsWith("Age: ", errorRows[3]);
        // A missing key column fails every row, and the message uses the header name Code rather
        // than the field name.
        Assert.Equal("Code不存在", keyedErrors[2]);
        Assert.Equal("Code不存在", jsonKeyedErrors[2]);
    }

    [Fact]
    public void Parse_Json_UInt32AboveInt32Max()
    {
        var service = Service();
        var columns = new List<FieldColumn> { new("Big", null, typeof(uint), "Big") };

        var json = service.Parse(Upload("p.csv", File("csv", new object[] { "Big" }, new object[] { "3000000000" })), columns, out var errorRows);

        Assert.Empty(errorRows);
        // A uint above Int32.MaxValue converts without error and is stored as a JSON number.
        Assert.Equal(3000000000L, json[0]["Big"].GetValue<long>());
    }

    [Fact]
    public void ToTextAndCsv_JsonArrayWithoutColumns_WriteEachObjectsValues()
    {
        var service = Service();
        var table = Table()["Table"].AsArray();

        Assert.Equal("张三,30,true\n", Encoding.UTF8.GetString(service.ToText(table)));
        // A bare JSON array writes each object's raw values, so the Boolean prints as true, unlike
        // the True from the typed table.
        Assert.Equal("张三;30;true\n", Gb2312(service.ToCsv(table, null, false, ";")));
    }
}
