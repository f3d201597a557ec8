/*
 * Command-line demo that parses the file named by the first argument into Person records, with
 * Name as the key column. It prints each record and each failed row. If any rows failed, it writes
 * an error file, then exports the records as CSV, text and xlsx into the output folder, which is
 * the current folder by default. It exits with 1 when no file is given.
 */
using Evrerel.ImportExport;
using Evrerel.ImportExport.Parser;
using Example;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

// Usage: dotnet run --project example -- FILE [OUTPUT_FOLDER]
if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project example -- FILE(.csv|.txt|.xlsx|.xls) [OUTPUT_FOLDER]");
    return 1;
}

var services = new ServiceCollection();
services.AddEvrerelFileConvert().AddDefaultParser();
services.AddSingleton<IExcelParser, ExcelFileParser>();
var converter = services.BuildServiceProvider().GetRequiredService<IFileConverterService>();

var path = args[0];
var output = args.Length > 1 ? args[1] : ".";
Directory.CreateDirectory(output);

// The stream stays open until the end because ToErrorFile reads the same upload again after
// parsing.
using var content = File.OpenRead(path);
var file = new FormFile(content, 0, content.Length, "file", Path.GetFileName(path));
var columns = new List<FieldColumn<Person>>
{
    new("Name", "Name") { Column = { Key = true } },
    new("Age", "Age"),
    new("Birthday", "Birthday"),
};

var people = converter.Parse(file, columns, out var errorRows);
foreach (var person in people)
{
    Console.WriteLine($"{person.Name}, {person.Age}, {person.Birthday:yyyy-MM-dd}");
}
foreach (var error in errorRows)
{
    Console.WriteLine($"Row {error.Key} failed: {error.Value}");
}

void Write(string name, byte[] data)
{
    File.WriteAllBytes(Path.Combine(output, name), data);
    Console.WriteLine("Wrote " + Path.Combine(output, name));
}

if (errorRows.Count > 0)
{
    Write("errors" + Path.GetExtension(path), converter.ToErrorFile(file, errorRows));
}
Write("export.csv", converter.ToCsv(people));
Write("export.txt", converter.ToText(people));
Write("export.xlsx", converter.ToExcel(people));
return 0;
