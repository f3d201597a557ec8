/*
 * Reads delimited text from a stream into Row and Cell objects, and writes enumerated data back
 * out as delimited GB2312 bytes. Parse rewinds the stream and takes field names either from a
 * header line or from the non-ignored import columns. It then skips to the first data line and
 * splits each later line into cells tagged with their file line number. The dictionary ToFile
 * overload reads its options and passes them to the typed overload, which runs every value through
 * Quote. Parse writes header text into the ColumnName of columns with a matching Index, so the
 * caller's column objects change.
 */
using System.Collections;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Evrerel.ImportExport.Parser
{
    public class CsvFileParser : ICsvParser
    {
        #region 实现IFileParser接口

        /// <summary>
        /// 解析CSV
        /// </summary>
        /// <param name="stream">文件流</param>
        /// <param name="headerRow">标题行</param>
        /// <param name="firstDataRow">开始行</param>
        /// <param name="splitChars">分隔符</param>
        /// <param name="columns">导入列</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public IList<Row> Parse(Stream stream, int headerRow = 1, int firstDataRow = 2, char[]? splitChars = null, IList<FieldColumn>? columns = null)
        {
            // A null stream gives null rather than an empty list, so callers must check before
            // counting rows.
            if (stream == null)
            {
                return null;
            }

            if (firstDataRow < headerRow)
            {
                throw new Exception("【数据开始行】必须大于【标题行】");
            }

            // Without a header line, field names can only come from columns, so a missing or empty
            // list is refused before the stream is touched.
            if (headerRow < 1)
            {
                if (columns == null || columns.Count == 0)
                {
                    throw new Exception("【标题】行不存在时，必须定义导入列");
                }
            }

            if (splitChars == null)
            {
                splitChars = new char[] { ',' };
            }

            var rows = new List<Row>();

            Encoding encoding = Encoding.GetEncoding("GB2312");  // 默认GB2312,如果不指定会引发读取乱码
            stream.Position = 0;
            // This is reached only when headerRow is also 0 or below, since the check above throws
            // otherwise, and both branches give 1: headerRow 0 gives 0 + 1, and headerRow -1 keeps
            // 1.
            if (firstDataRow <= 0)
            {
                firstDataRow = 1;
                if (headerRow >= 0)
                {
                    firstDataRow = headerRow + 1;
                }
            }

            // Disposing the reader at the end of this block also closes the caller's stream.
            using (StreamReader reader = new StreamReader(stream, encoding))
            {
                var currentRow = headerRow;
                string currentLine = string.Empty;
                string[] names;
                if (currentRow > 0)
                {

                    for (int j = 0; j < currentRow; ++j)
                    {
                        //获取标题行的每个字段名
                        currentLine = reader.ReadLine();
                    }
                    if (!string.IsNullOrWhiteSpace(currentLine))
                    {
                        names = currentLine.Split(splitChars);
                    }
                    else
                    {
                        throw new Exception("标题行不能为空");

                    }
                    //当标题行存在时，优先使用标题行的字段
                    if (columns != null && columns.Any(f => f.Column?.Index > 0))
                    {
                        // Header text overwrites ColumnName only when some column has an Index
                        // above 0. Index is 1-based, so Index n takes the n-th header field.
                        for (int i = 1; i <= columns.Count; i++)
                        {
                            // Only indexes 1 to columns.Count are tried, and the first column with
                            // a given Index wins, so if two columns hold Index 1 and 5, only the
                            // first is renamed.
                            var theColumn = columns.FirstOrDefault(f => f.Column?.Index == i);
                            if (theColumn != null && i <= names.Length)
                            {
                                theColumn.Column.ColumnName = names[i - 1];
                            }
                        }
                    }
                    currentRow++;
                }
                else
                {
                    //无标题行时，使用columns定义的字段
                    //优先使用column属性的ColumnName，当ColumnName为null时采用FieldName
                    names = columns.Where(f => f.Column == null || f.Column.Ignore == false).Select(s => s.Column?.ColumnName ?? s.FieldName).ToArray();
                    // Ignored columns are left out of names, so the n-th cell maps to the n-th
                    // non-ignored column in list order.
                    currentRow = 1;
                }

                while (firstDataRow > currentRow)
                {
                    reader.ReadLine();
                    currentRow++;
                }


                while (!reader.EndOfStream)
                {
                    currentLine = reader.ReadLine();
                    // A blank line still yields one empty cell, because Split on an empty string
                    // returns one element.
                    var theCells = currentLine.Split(splitChars); //分隔符可以为：,;| 或者一个制表符
                    Cell[] cells = new Cell[theCells.Length];
                    for (int i = 0; i < theCells.Length; i++)
                    {
                        // Cell i takes its name from the same position in names, or none past its
                        // end. Its row is the 1-based line number within the file.
                        cells[i] = new Cell(index: i, row: currentRow, columnName: i < names.Length ? names[i] : null, value: theCells[i]);
                    }
                    rows.Add(new Row(cells));
                    currentRow++;
                }
            }

            return rows;
        }

        /// <summary>
        /// 转成错误的信息
        /// </summary>
        /// <param name="stream">文件数据流</param>
        /// <param name="errorRows">错误行和错误原因</param>
        /// <returns></returns>
        public byte[] ToErrorFile(Stream stream, Dictionary<int, string> errorRows)
        {
            // Each entry becomes one line with its row number and message, in the dictionary's
            // enumeration order; an empty dictionary gives an empty array.
            var sb = new StringBuilder();
            foreach (var kv in errorRows)
            {
                sb.AppendLine($"第{kv.Key}行出错，错误：({kv.Value})");
            }

            Encoding encoding = Encoding.GetEncoding("GB2312");  // 默认GB2312,如果不指定会引发读取乱码

            return encoding.GetBytes(sb.ToString());
        }

        /// <summary>
        /// 数据转换文件(CSV)
        /// </summary>
        /// <param name="source">数据</param>
        /// <param name="columns">导出列</param>
        /// <param name="otherParams">其他参数</param>
        /// <returns></returns>
        public byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, Dictionary<string, object>? otherParams = null)
        {
            // These defaults differ from the typed overload's, which includes the header by
            // default, so callers that pass no IncludeHeader get no header line here.
            var includeHeader = false;
            var splitString = ",";
            var spaceRow = 0;

            if (otherParams != null)
            {
                if (otherParams.ContainsKey("IncludeHeader"))
                {
                    // Values go through ToString, so both a bool and the text "true" work; other
                    // text makes bool.Parse throw FormatException, and int.Parse does the same for
                    // SpaceRow.
                    includeHeader = bool.Parse(otherParams["IncludeHeader"].ToString());
                }

                if (otherParams.ContainsKey("SplitString"))
                {
                    splitString = otherParams["SplitString"].ToString();
                }

                if (otherParams.ContainsKey("SpaceRow"))
                {
                    spaceRow = int.Parse(otherParams["SpaceRow"].ToString());
                }
            }

            return ToFile(source, columns, includeHeader, splitString, spaceRow);
        }
        #endregion

        #region 实现ICsvParser接口

        /// <summary>
        /// 数据转换文件(CSV)
        /// </summary>
        /// <param name="source">数据</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">是否包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, bool includeHeader = true, string splitString = ",", int spaceRow = 0)
        {
            // Null columns work only when every item is a JsonObject and includeHeader is false,
            // since Select on the null list throws for the header.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var sb = new StringBuilder();
            if (includeHeader)
            {
                sb.AppendLine(string.Join(splitString, columns.Select(s => Quote(s.Column?.ColumnName ?? s.FieldName, splitString))));
            }

            foreach (var item in source)
            {
                // With no columns, a JSON row writes its own values in their order.
                sb.AppendLine(string.Join(splitString, columns?.Select(s => Quote(s.GetValue(item), splitString)) ?? ((JsonObject)item).Select(p => Quote(p.Value, splitString))));
                // Blank lines follow every item, the last one included: two items with spaceRow 1
                // give item, blank, item, blank.
                for (var i = 0; i < spaceRow; i++)
                {
                    sb.AppendLine();
                }
            }

            Encoding encoding = Encoding.GetEncoding("GB2312");
            return encoding.GetBytes(sb.ToString());
        }
        #endregion

        /// <summary>
        /// For the separator ",", a,b becomes "a,b" and say "hi" becomes "say ""hi"""; null stays
        /// null, which string.Join writes as an empty field; with an empty splitString, every
        /// non-null value is quoted, since Contains("") is true.
        /// </summary>
        private static readonly char[] QuotedChars = { '"', '\r', '\n' };

        /// <summary>
        /// A value holding the separator, a quote or a line break is quoted, with its quotes
        /// doubled, so that it stays one field.
        /// </summary>
        internal static string Quote(object value, string splitString) => value?.ToString() is string text && (text.Contains(splitString) || text.IndexOfAny(QuotedChars) >= 0)
            ? "\"" + text.Replace("\"", "\"\"") + "\"" : value?.ToString();
    }
}
