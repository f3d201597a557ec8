/*
 * Builds test inputs for the file converter: a service container, a Person column map, and
 * in-memory uploads as CSV, tab-separated text or a workbook. File turns rows such as People into
 * bytes and Upload wraps them as a form file; Gb2312 and Sheet read produced bytes back for
 * checking.
 */
using System.Text;
using Evrerel.ImportExport;
using Evrerel.ImportExport.Parser;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Evrerel.ImportExport.Tests;

public class Person
{
    public string Name { get; set; }
    public int Age { get; set; }
    public DateTime? Birthday { get; set; }
    public bool Active { get; set; }
    public string Remark { get; set; }
    public int Level { get; set; }
}

/// <summary>
/// The service as an application registers it, and uploads made in memory: a header row, one good
/// row (line 2) and one whose Age fails conversion (line 3). GB2312 is there once Service() ran.
/// </summary>
public static class TestData
{
    /// <summary>
    /// Birthday is null in the last row, so File writes an empty CSV field there and creates no
    /// cell in a workbook.
    /// </summary>
    public static readonly object[][] People =
    {
        new object[] { "Name", "Age", "Birthday", "Active" },
        new object[] { "张三", 30, new DateTime(1990, 5, 1), true },
        new object[] { "Bad", "abc", null, false },
    };

    public static IFileConverterService Service()
    {
        var services = new ServiceCollection();
        services.AddEvrerelFileConvert().AddDefaultParser();
        // Added after AddDefaultParser, so resolving a single IExcelParser yields ExcelFileParser,
        // since the container returns the last registration.
        services.AddSingleton<IExcelParser, ExcelFileParser>();
        return services.BuildServiceProvider().GetRequiredService<IFileConverterService>();
    }

    public static List<FieldColumn<Person>> Columns() => new()
    {
        new("Name", "Name") { Column = { Key = true } },
        new("Age", "Age"),
        new("Birthday", "Birthday"),
        new("Active", "Active"),
    };

    /// <summary>
    /// The rows as a file of the extension's kind: GB2312 CSV, GB2312 tab-separated text, or a
    /// workbook.
    /// </summary>
    public static byte[] File(string ext, params object[][] rows)
    {
        if (ext == "csv" || ext == "txt")
        {
            // Dates become yyyy-MM-dd and other values use their ToString, so the second row in
            // CSV is "张三,30,1990-05-01,True".
            var lines = rows.Select(r => string.Join(ext == "csv" ? "," : "\t", r.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd") : v)));
            // The last line also ends with "\n".
            return Encoding.GetEncoding("GB2312").GetBytes(string.Join("\n", lines) + "\n");
        }
        // Only "xls" gives the legacy HSSF format; any other extension gets an XSSF workbook.
        IWorkbook workbook = ext == "xls" ? new HSSFWorkbook() : new XSSFWorkbook();
        var sheet = workbook.CreateSheet();
        for (int r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r);
            for (int c = 0; c < rows[r].Length; c++)
            {
                // Values of other types, null included, leave the cell absent.
                switch (rows[r][c])
                {
                    case string s: row.CreateCell(c).SetCellValue(s); break;
                    case int i: row.CreateCell(c).SetCellValue(i); break;
                    case bool b: row.CreateCell(c).SetCellValue(b); break;
                    case DateTime d: row.CreateCell(c).SetCellValue(d); break;
                }
            }
        }
        using var stream = new MemoryStream();
        workbook.Write(stream);
        return stream.ToArray();
    }

    public static IFormFile Upload(string name, byte[] data) => new FormFile(new MemoryStream(data), 0, data.Length, "file", name);

    public static string Gb2312(byte[] data) => Encoding.GetEncoding("GB2312").GetString(data);

    /// <summary>
    /// WorkbookFactory detects either format from the bytes; only the first sheet is read, the one
    /// File creates.
    /// </summary>
    public static ISheet Sheet(byte[] data) => WorkbookFactory.Create(new MemoryStream(data)).GetSheetAt(0);
}
