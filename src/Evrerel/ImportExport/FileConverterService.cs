/*
 * Reads uploaded spreadsheet, CSV and text files into typed objects or JSON objects, and writes
 * object or JSON data back out as file bytes. The file extension picks one of the three injected
 * parsers. Each Parse overload copies an upload into a memory stream, lets the parser split it
 * into rows of cells, then maps each row onto the caller's field columns, converting values
 * through ChangeType. A column found by header name has its index written back onto its
 * definition, so that index persists across rows and beyond the call. Rows that fail are left out
 * of the result and reported in errorRows under their row number, and ToErrorFile hands those
 * messages back to a parser.
 */
using Microsoft.AspNetCore.Http;
using System.Collections;
using System.Text.Json.Nodes;
namespace Evrerel.ImportExport;

public class FileConverterService : IFileConverterService
{
    private readonly ICsvParser _csv;
    private readonly ITextParser _text;
    private readonly IExcelParser _excel;
    public FileConverterService(ICsvParser csv, ITextParser text, IExcelParser excel)
    {
        _csv = csv;
        _text = text;
        _excel = excel;
        
    }

    /// <summary>
    /// Converts a raw cell value to a field type. Null input gives null, and for any target other
    /// than string a blank or whitespace value also gives null rather than failing, so "" for an
    /// int? field gives null. Nullable targets convert to their underlying type, so "12" for int?
    /// becomes a boxed 12.
    /// </summary>
    private static object ChangeType(object value, Type type)
    {
        var t = type;
        if (value == null)
        {
            return null;
        }
        if (type != typeof(string))
        {
            if (string.IsNullOrWhiteSpace(value.ToString()))
            {
                return null;
            }
        }
        if (type == typeof(DateTime) || type == typeof(DateTime?))
        {
            // A numeric decimal, double or int is read as an OLE Automation date serial whose
            // fractional part is the time of day, so 2.5 falls at noon.
            if ((value is decimal) || (value is double) || (value is int))
            {
                //处理excel日期为整数的类型
                value = DateTime.FromOADate(Convert.ToDouble(value));
            }
            else
            {
                // Any other value, including a value that is already a DateTime, goes through its
                // text and DateTime.Parse, which uses the current culture.
                value = DateTime.Parse(value.ToString());
            }
        }

        // Convert.ChangeType does not accept a Nullable<> target, so the underlying type is used
        // instead. For DateTime? the value is already a DateTime by this point.
        if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
        {
            t = Nullable.GetUnderlyingType(type);
        }
        return Convert.ChangeType(value, t);
    }

    /// <summary>
    /// Takes the text after the last dot of the upload's name and lowercases it.
    /// "report.final.XLSX" gives "xlsx" and so the Excel parser, while a name with no dot gives an
    /// empty extension, which the string overload rejects.
    /// </summary>
    public IFileParser GetFileParser(IFormFile file)
    {
        var arr = file.FileName.Split('.');
        string ext = "";
        if (arr != null && arr.Count() > 1)
        {
            ext = arr[arr.Count() - 1];
        }

        ext = ext?.ToLower();
        return GetFileParser(ext);
    }
    /// <summary>
    /// Matching is exact and case-sensitive, so callers of this overload must lowercase the
    /// extension themselves. An unlisted extension throws instead of returning null.
    /// </summary>
    public IFileParser GetFileParser(string fileExt)
    {
        IFileParser fileParser = null;
        switch (fileExt)
        {
            case "xlsx":
            case "xls":
                fileParser = this._excel;
                break;
            case "txt":
                fileParser = _text;
                break;
            case "csv":
                fileParser = this._csv;
                break;
            default:
                throw new Exception("Not Supported File Type");
        }
        return fileParser;
    }
    /// <summary>
    /// The parser is resolved from the file name before the contents are examined, so an
    /// unsupported extension throws even for an empty upload. An empty upload returns null rather
    /// than an empty list, and errorRows is left empty.
    /// </summary>
    public IList<T> Parse<T>(IFormFile file, IList<FieldColumn<T>> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null) where T : class
    {
        IList<T> list = null;
        var parser = GetFileParser(file);
        errorRows = new Dictionary<int, string>();
        if (file != null && file.Length > 0)
        {
            // The upload is copied into a MemoryStream, which gives the parser a seekable stream;
            // the stream is disposed once parsing finishes.
            using (var stream = new MemoryStream())
            {
                file.CopyTo(stream);
                list = Parse(stream, parser, columns, out errorRows, headerRow,firstDataRow,splitChars);
            }

        }
        return list;
    }
    /// <summary>
    /// Maps each parsed row onto a new T, created by its full name from T's own assembly, so T
    /// needs a public parameterless constructor. A row is added only after every non-ignored column
    /// has been set. Any exception discards the whole row and records it in errorRows instead. A
    /// null parser yields an empty list.
    /// </summary>
    public IList<T> Parse<T>(Stream stream, IFileParser parser, IList<FieldColumn<T>> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null) where T : class
    {
        var list = new List<T>();
        errorRows = new Dictionary<int, string>();
        if (parser != null)
        {
            var type = typeof(T);
            var assembly = System.Reflection.Assembly.GetAssembly(type);

            // ToList builds a new list holding the same column objects, now typed as the
            // non-generic base, so index updates stay on the caller's columns.
            var source = parser.Parse(stream, headerRow,firstDataRow,splitChars, columns.ToList<FieldColumn>());
            foreach (var item in source)
            {
                var obj = assembly.CreateInstance(type.FullName);
                Cell cell = null;
                try
                {
                    foreach (var f in columns.Where(f=>!f.Column.Ignore))
                    {
                        // Only the cell of the column being read names an error.
                        cell = null;

                        // Index is 1-based. A null index means the column still has to be found by
                        // its header name in this row.
                        var idx = f.Column.Index ?? -1;

                        if (idx == -1)
                        {
                            var col = item[f.Column.ColumnName];
                            if (col != null)
                            {
                                // Caching the position on the shared column definition means later
                                // rows, and later calls that reuse these columns, read by position
                                // and skip the name lookup.
                                f.Column.Index = col.Column;
                                idx = col.Column;
                            }
                            else
                            {
                                // A missing key column fails the row. A missing optional column
                                // takes its DefaultValue, or else FieldConvert(null), or else
                                // keeps the property's initial value.
                                if (f.Column.Key)
                                {
                                    throw new Exception(f.Column.ColumnName + "不存在");
                                }
                                if (f.DefaultValue != null)
                                {
                                    f.SetValue(obj, f.DefaultValue);
                                }
                                else if (f.FieldConvert != null)
                                {
                                    var value = f.FieldConvert(null);
                                    f.SetValue(obj, value);
                                }
                                continue;
                            }

                        }

                        // Converts the 1-based index to the row's 0-based position, so Index 3
                        // reads item[2]. A null cell leaves the field unset.
                        cell = item[idx - 1];
                        if (cell != null)
                        {
                            object value = null;
                            if (f.FieldConvert != null)
                            {
                                // The converter receives the raw cell value, and its result is
                                // then coerced to the field type, so it may return "1" for an int
                                // field.
                                value = ChangeType(f.FieldConvert(cell.Value), f.FieldType);

                            }
                            else
                            {
                                value = ChangeType(cell.Value, f.FieldType);
                            }
                            f.SetValue(obj, value);
                        }

                    }
                    list.Add((T)obj);
                }
                catch (Exception ex)
                {
                    // Prefixes the column that failed; a missing key column has no cell to name.
                    var errmsg = (cell == null ? "" : cell.ColumnName + ": ") + ex.GetBaseException().Message;
                    // The key is the row's own line number in the file, as the parser numbered it.
                    errorRows.Add(item[0].Row, errmsg);
                }
            }

        }
        return list;
    }

    /// <summary>
    /// Follows the typed upload overload, except that an empty upload returns an empty JsonArray
    /// rather than null, because rs starts out empty.
    /// </summary>
    public JsonArray Parse(IFormFile file, IList<FieldColumn> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null)
    {
        JsonArray rs = new JsonArray();
        var parser = GetFileParser(file);
        errorRows = new Dictionary<int, string>();
        if (file != null && file.Length > 0)
        {
            using (var stream = new MemoryStream())
            {
                file.CopyTo(stream);
                rs = Parse(stream, parser, columns, out errorRows, headerRow,firstDataRow,splitChars);
            }

        }
        return rs;
    }
    /// <summary>
    /// Uses the same row mapping as the typed overload, but writes JsonObject properties named by
    /// FieldName and passes the columns to the parser as given.
    /// </summary>
    public JsonArray Parse(Stream stream, IFileParser parser, IList<FieldColumn> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null)
    {
        JsonArray rs = new JsonArray();
        errorRows = new Dictionary<int, string>();
        if (parser != null)
        {
            var source = parser.Parse(stream, headerRow,firstDataRow,splitChars, columns);
            foreach (var item in source)
            {
                var obj = new JsonObject();
                Cell cell = null;
                try
                {
                    foreach (var f in columns.Where(f=>!f.Column.Ignore))
                    {
                        // Only the cell of the column being read names an error.
                        cell = null;
                        var idx = f.Column.Index ?? -1;

                        if (idx == -1)
                        {
                            var col = item[f.Column.ColumnName];
                            if (col != null)
                            {
                                f.Column.Index = col.Column;
                                idx = col.Column;
                            }
                            else
                            {
                                if (f.Column.Key)
                                {
                                    throw new Exception(f.Column.ColumnName + "不存在");
                                }
                                if (f.DefaultValue != null)
                                {
                                    obj[f.FieldName] = ToJsonValue(f.DefaultValue, f.FieldType);
                                }
                                else if (f.FieldConvert != null)
                                {
                                    var value = f.FieldConvert(null);
                                    obj[f.FieldName] = ToJsonValue(value, f.FieldType);
                                }
                                continue;
                            }

                        }

                        cell = item[idx - 1];
                        if (cell != null)
                        {
                            // Here the value is coerced to the field type first and FieldConvert
                            // receives the typed value, which is the reverse of the typed
                            // overload's order. The result then goes through ToJsonValue with the
                            // same field type.
                            object value = ChangeType(cell.Value, f.FieldType);
                            if (f.FieldConvert != null)
                            {
                                value = f.FieldConvert(value);
                            }
                            obj[f.FieldName] = ToJsonValue(value, f.FieldType);
                        }

                    }
                    rs.Add(obj);
                }
                catch (Exception ex)
                {
                    var errmsg = (cell == null ? "" : cell.ColumnName + ": ") + ex.GetBaseException().Message;
                    errorRows.Add(item[0].Row, errmsg);
                }
            }
        }


        return rs;
    }

    /// <summary>
    /// Unwraps Nullable&lt;&gt; and builds a JSON value of the field's type; null input gives a
    /// null node. Int16, UInt16 and Int32 become int, while UInt32, Int64 and UInt64 become long,
    /// where a UInt64 above Int64.MaxValue throws OverflowException. The decimal, double, float and
    /// bool cases unbox directly, so the value must already be exactly that type; an int arriving
    /// for a decimal field throws InvalidCastException.
    /// </summary>
    JsonValue ToJsonValue(object obj, Type type)
    {
        if (obj == null) return null;

        var t = type;
        if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
        {
            t = Nullable.GetUnderlyingType(type);
        }

        switch (Type.GetTypeCode(t))
        {
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
                {
                    return JsonValue.Create(Convert.ToInt32(obj));
                }
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
                {
                    return JsonValue.Create(Convert.ToInt64(obj));
                }
            case TypeCode.Decimal:
                {
                    return JsonValue.Create((decimal)obj);
                }
            case TypeCode.Double:
                {
                    return JsonValue.Create((double)obj);
                }
            case TypeCode.Single:
                {
                    return JsonValue.Create((float)obj);
                }
            case TypeCode.Boolean:
                {
                    return JsonValue.Create((bool)obj);
                }
        }


        // A DateTime is rendered to text and parsed back, so a date string returned by
        // FieldConvert is accepted as well.
        if (t == typeof(DateTime))
        {
            return JsonValue.Create(DateTime.Parse(obj.ToString()));
        }
        else if (t == typeof(DateTimeOffset) || t == typeof(DateTimeOffset?))
        {
            return JsonValue.Create(DateTimeOffset.Parse(obj.ToString()));
        }
        else if (t == typeof(bool))
            return JsonValue.Create((bool)obj);
        else if (t == typeof(byte[]))
        {
            return JsonValue.Create((byte[])obj);
        }
        else if (t == typeof(sbyte))
        {
            return JsonValue.Create((sbyte)obj);
        }
        else if (t == typeof(decimal))
            return JsonValue.Create((decimal)obj);

        // Any type not handled above, such as Guid, byte or char, becomes its ToString text.
        return JsonValue.Create(obj.ToString());
    }

    /// <summary>
    ///     根据数据源生成csv文件
    /// </summary>
    /// <param name="source">数据源</param>
    /// <param name="columns">自定义列定义</param>
    /// <param name="includeHeader">是否包含标题行</param>
    /// <returns></returns>
    public byte[] ToCsv(IEnumerable source, IList<ExportColumn> columns=null,
        bool includeHeader = true, string splitString = ",", int spaceRow = 0)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        if (columns == null)
        {
            // With no columns given, one column is made per public property of the element type,
            // taken from the sequence's IEnumerable<T>, and each is headed by the property name.
            columns = source.AsQueryable().ToExportColumnList();
        }

        return _csv.ToFile(source, columns, includeHeader, splitString, spaceRow);
    }
    /// <summary>
    /// JsonArray[{"Name","","Columns"[{},{}],"Table":[]}]
    /// </summary>
    /// <param name="source"></param>
    /// <param name="includeHeader"></param>
    /// <param name="splitString"></param>
    /// <returns></returns>
    public byte[] ToCsv(JsonObject source, IList<ExportColumn> columns=null,
        bool includeHeader = true, string splitString = ",", int spaceRow = 0)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        if(columns==null) 
        {
            // The object must carry a "Columns" array whose entries give a Name and optionally a
            // TypeFullName, which defaults to System.String. Type.GetType returns null for a name
            // it cannot resolve, and that null goes into the column.
            var cols = (JsonArray)source["Columns"];
            columns = new List<ExportColumn>();
            foreach (var col in cols)
            {
                var name = col["Name"].ToString();
                var typeName = col["TypeFullName"]?.GetValue<string>()??"System.String";
                Type fieldType = Type.GetType(typeName);
                columns.Add(new ExportColumn(name, null, fieldType, name));
            }
        }
        // Rows come from the "Table" array. If "Table" is missing, the cast gives null, which the
        // JsonArray overload rejects with ArgumentNullException.
        return ToCsv((JsonArray)source["Table"], columns, includeHeader, splitString, spaceRow);

    }
    public byte[] ToCsv(JsonArray source, IList<ExportColumn> columns=null,
        bool includeHeader = true, string splitString = ",", int spaceRow = 0)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Columns are required only when a header row is written. Without a header, a null column
        // list goes straight to the CSV parser.
        if (includeHeader && columns == null)
        {
            throw new ArgumentNullException(nameof(columns));
        }

        return _csv.ToFile(source, columns, includeHeader, splitString, spaceRow);
    }
    /// <summary>
    ///     根据数据源生成excel文件
    /// </summary>
    /// <param name="source">数据源</param>
    /// <param name="columns">自定义列定义</param>
    /// <param name="sheetName">Excel工作表名</param>
    /// <returns></returns>
    public byte[] ToExcel(IEnumerable source, IList<ExportColumn> columns=null, string sheetName = "Sheet1")
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }

        if (columns == null)
        {
            columns = source.AsQueryable().ToExportColumnList();
        }

        return _excel.ToFile(source, columns, sheetName);
    }

    public byte[] ToExcel(JsonObject source, IList<ExportColumn> columns=null, string sheetName="Sheet1")
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if(columns==null) 
        {
            var cols = (JsonArray)source["Columns"];
            columns = new List<ExportColumn>();
            foreach (var col in cols)
            {
                var name = col["Name"].ToString();
                var typeName = col["TypeFullName"]?.GetValue<string>()??"System.String";
                Type fieldType = Type.GetType(typeName);
                columns.Add(new ExportColumn(name, null, fieldType, name));
            }
        }
        
        return ToExcel((JsonArray)source["Table"], columns, sheetName);
    }
    public byte[] ToExcel(JsonArray source,IList<ExportColumn> columns, string sheetName="Sheet1") 
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Unlike the CSV and text JSON overloads, the Excel JSON export always requires columns.
        if (columns == null)
        {
            throw new ArgumentNullException(nameof(columns));
        }
        
        return _excel.ToFile(source, columns, sheetName);
    }

    /// <summary>
    ///     文件转换,将数据源转化为为文件
    /// </summary>
    /// <param name="source">数据源</param>
    /// <param name="parser">文件解析器</param>
    /// <param name="columns"></param>
    /// <param name="otherParams"></param>
    /// <returns></returns>
    public byte[] ToFile(IEnumerable source, IFileParser parser, IList<ExportColumn> columns=null,
        Dictionary<string, object> otherParams = null)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (parser == null)
        {
            throw new ArgumentNullException(nameof(parser));
        }
        if (columns == null)
        {
            columns = source.AsQueryable().ToExportColumnList();
        }

        // otherParams is handed to the parser unchanged.
        return parser.ToFile(source, columns, otherParams);
    }

    /// <summary>
    ///     根据数据源生成txt文件
    /// </summary>
    /// <param name="source">数据源</param>
    /// <param name="columns">自定义列定义</param>
    /// <param name="includeHeader">是否包含标题行</param>
    /// <returns></returns>
    public byte[] ToText(IEnumerable source, IList<ExportColumn> columns=null,
        bool includeHeader = false, string splitString = ",", int spaceRow = 0)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (columns == null)
        {
            columns = source.AsQueryable().ToExportColumnList();
        }

        return _text.ToFile(source, columns, includeHeader, splitString, spaceRow);
    }

    public byte[] ToText(JsonObject source, IList<ExportColumn> columns=null,
        bool includeHeader = false, string splitString = ",", int spaceRow = 0)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if(columns==null) 
        {
            var cols = (JsonArray)source["Columns"];
            columns = new List<ExportColumn>();
            foreach (var col in cols)
            {
                var name = col["Name"].ToString();
                var typeName = col["TypeFullName"]?.GetValue<string>()??"System.String";
                var fieldType = Type.GetType(typeName);
                columns.Add(new ExportColumn(name, null, fieldType, name));
            }
        }
        return ToText((JsonArray)source["Table"], columns, includeHeader, splitString, spaceRow);
    }
    public byte[] ToText(JsonArray source, IList<ExportColumn> columns=null,
        bool includeHeader = false, string splitString = ",", int spaceRow = 0)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Text output defaults to includeHeader false, so null columns are accepted here unless
        // the caller asks for a header.
        if (includeHeader && columns == null)
        {
            throw new ArgumentNullException(nameof(columns));
        }

        return _text.ToFile(source, columns, includeHeader, splitString, spaceRow);
    }

    /// <summary>
    ///     生成错误文件
    /// </summary>
    /// <param name="stream">原始文件流</param>
    /// <param name="parser">文件解析器</param>
    /// <param name="errorRows">错误行及错误信息</param>
    /// <returns></returns>
    public byte[] ToErrorFile(Stream stream, IFileParser parser, Dictionary<int, string> errorRows)
    {
        // Passes the original stream and the row messages, keyed by the row numbers that Parse
        // recorded, to the parser.
        return parser.ToErrorFile(stream, errorRows);
    }
    public byte[] ToErrorFile(IFormFile file, Dictionary<int, string> errorRows) 
    {
        var parser = GetFileParser(file);
        if (parser == null) return null;
        // An empty upload returns null. The parser has already been looked up from the name, so an
        // unsupported extension throws before this check.
        if (file != null && file.Length > 0)
        {
            using (var stream = new MemoryStream())
            {
                file.CopyTo(stream);

                return parser.ToErrorFile(stream, errorRows);
            }
        }

        return null;
    }
}
