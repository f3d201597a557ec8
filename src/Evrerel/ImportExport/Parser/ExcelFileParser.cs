/*
 * Turns the first sheet of a workbook into Row objects and turns records back into an xlsx
 * workbook. Parse settles the header and first data rows and takes column names from the header
 * row, or from the import columns when there is none. It builds one Cell per name for every sheet
 * row and keeps 1-based file row numbers. ToErrorFile uses those same numbers to write each
 * message after the last cell of its row. ToFile writes a header row and then one row per item,
 * typed by the value's TypeCode.
 */
using System.Collections;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Evrerel.ImportExport.Parser
{
    /// <summary>
    /// Reads .xlsx and .xls workbooks for import and writes .xlsx for export. Only the first sheet
    /// is read.
    /// </summary>
    public class ExcelFileParser : IExcelParser
    {
        #region 实现IFileParser接口

        /// <summary>
        /// 解析Excel
        /// </summary>
        /// <param name="stream">文件数据流</param>
        /// <param name="headerRow">标题行</param>
        /// <param name="firstDataRow">数据开始行</param>
        /// <param name="splitChars">分隔符，Excel不使用</param>
        /// <param name="columns">导入列</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public IList<Row> Parse(Stream stream, int headerRow = 1, int firstDataRow = 2, char[]? splitChars = null, IList<FieldColumn>? columns = null)
        {
            if (stream == null)
            {
                return null;
            }

            // This check runs before the defaults below, so a non-positive first data row reaches
            // them only when the header row is also at most zero.
            if (firstDataRow < headerRow)
            {
                throw new Exception("【数据开始行】必须大于【标题行】");
            }

            if (headerRow < 1)
            {
                if (columns == null || columns.Count == 0)
                {
                    throw new Exception("【标题】行不存在时，必须定义导入列");
                }
            }

            // Example: headerRow 0 with firstDataRow 0 gives firstDataRow 1, and headerRow -1 also
            // gives 1, so reading starts at the sheet's first row.
            if (firstDataRow <= 0)
            {
                firstDataRow = 1;
                if (headerRow >= 0)
                {
                    firstDataRow = headerRow + 1;
                }
            }

            stream.Position = 0;
            var sheet = WorkbookFactory.Create(stream).GetSheetAt(0);
            string[] names;
            if (headerRow > 0)
            {
                var header = sheet.GetRow(headerRow - 1);
                // LastCellNum is one past the last cell, or -1 for an empty row, hence the Max. A
                // missing header row gives no names, and All on an empty array is true, so that
                // case throws below too.
                names = Enumerable.Range(0, Math.Max(header?.LastCellNum ?? 0, (short)0)).Select(i => GetValue(header.GetCell(i))?.ToString()).ToArray();
                if (names.All(string.IsNullOrWhiteSpace))
                {
                    throw new Exception("标题行不能为空");
                }
                //当标题行存在时，优先使用标题行的字段
                if (columns != null && columns.Any(f => f.Column?.Index > 0))
                {
                    // Only Index values 1 to columns.Count are matched. A matched column's
                    // ColumnName is overwritten on the caller's own list with the header text at
                    // that position; for example, Index 2 takes names[1].
                    for (int i = 1; i <= columns.Count; i++)
                    {
                        var theColumn = columns.FirstOrDefault(f => f.Column?.Index == i);
                        if (theColumn != null && i <= names.Length)
                        {
                            theColumn.Column.ColumnName = names[i - 1];
                        }
                    }
                }
            }
            else
            {
                // Without a header, the names follow the list order of the columns that are not
                // ignored, so the file's first column maps to the first of them.
                names = columns.Where(f => f.Column == null || f.Column.Ignore == false).Select(s => s.Column?.ColumnName ?? s.FieldName).ToArray();
            }

            var rows = new List<Row>();
            // r is 0-based, so firstDataRow 2 starts at r = 1. Missing sheet rows are not skipped;
            // each yields a Row whose values are all null.
            for (int r = firstDataRow - 1; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                // Each row has a cell for every header name, so a blank cell reads as a null value.
                var cells = new Cell[Math.Max(names.Length, row?.LastCellNum ?? 0)];
                for (int i = 0; i < cells.Length; i++)
                {
                    // The row is stored 1-based (r + 1) so error keys match file lines. Cells
                    // beyond the header names get a null column name and can be read only by
                    // position.
                    cells[i] = new Cell(index: i, row: r + 1, columnName: i < names.Length ? names[i] : null, value: GetValue(row?.GetCell(i)));
                }
                rows.Add(new Row(cells));
            }

            return rows;
        }

        /// <summary>
        /// The raw value: a number (dates too) as double, text as string, a boolean as bool, a
        /// formula as its cached result, anything else as null.
        /// </summary>
        private static object GetValue(ICell cell)
        {
            // A formula reads as its cached result type; a null cell leaves the type null and
            // falls to default.
            var type = cell?.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell?.CellType;
            switch (type)
            {
                case CellType.Numeric:
                    return cell.NumericCellValue;
                case CellType.String:
                    return cell.StringCellValue;
                case CellType.Boolean:
                    return cell.BooleanCellValue;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 转成错误的信息
        /// </summary>
        /// <param name="stream">文件数据流</param>
        /// <param name="errorRows">错误行和错误原因</param>
        /// <returns>原文件，错误原因写在该行第一个空单元格</returns>
        public byte[] ToErrorFile(Stream stream, Dictionary<int, string> errorRows)
        {
            // The stream is rewound because Parse has already read it. Keys are 1-based file rows,
            // so key 3 is sheet row index 2; a row that is missing is created.
            stream.Position = 0;
            var workbook = WorkbookFactory.Create(stream);
            var sheet = workbook.GetSheetAt(0);
            foreach (var kv in errorRows)
            {
                var row = sheet.GetRow(kv.Key - 1) ?? sheet.CreateRow(kv.Key - 1);
                // The message goes into the first cell after the row's data: a row with 4 cells
                // gets it at index 4.
                row.CreateCell(Math.Max((int)row.LastCellNum, 0)).SetCellValue(kv.Value);
            }

            return ToBytes(workbook);
        }

        /// <summary>
        /// 数据转换文件(Excel)
        /// </summary>
        /// <param name="source">数据</param>
        /// <param name="columns">导出列</param>
        /// <param name="otherParams">其他参数</param>
        /// <returns></returns>
        public byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, Dictionary<string, object>? otherParams = null)
        {
            var sheetName = "Sheet1";
            // Only the SheetName key is read here.
            if (otherParams != null && otherParams.ContainsKey("SheetName"))
            {
                sheetName = otherParams["SheetName"].ToString();
            }

            return ToFile(source, columns, sheetName);
        }
        #endregion

        #region 实现IExcelParser接口

        /// <summary>
        /// 数据转换文件(Excel)
        /// </summary>
        /// <param name="source">数据</param>
        /// <param name="columns">导出列</param>
        /// <param name="sheetName">Excel工作表名</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, string sheetName = "Sheet1")
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet(sheetName);
            var dateStyle = workbook.CreateCellStyle();
            // Without this style a DateTime would show as its serial number.
            dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm:ss");

            var header = sheet.CreateRow(0);
            for (int i = 0; i < columns.Count; i++)
            {
                header.CreateCell(i).SetCellValue(columns[i].Column?.ColumnName ?? columns[i].FieldName);
            }

            foreach (var item in source)
            {
                // LastRowNum + 1 appends each row below the header, so the first item lands on row
                // index 1.
                var row = sheet.CreateRow(sheet.LastRowNum + 1);
                for (int i = 0; i < columns.Count; i++)
                {
                    var value = columns[i].GetValue(item);
                    var cell = row.CreateCell(i);
                    // A null value gives TypeCode.Empty and leaves the cell blank. A boxed
                    // nullable carries its underlying type code.
                    switch (Convert.GetTypeCode(value))
                    {
                        case TypeCode.Empty:
                            break;
                        case TypeCode.Boolean:
                            cell.SetCellValue((bool)value);
                            break;
                        case TypeCode.DateTime:
                            cell.SetCellValue((DateTime)value);
                            cell.CellStyle = dateStyle;
                            break;
                        // This range covers every numeric type from SByte to Decimal, and each is
                        // written as a double. Char falls outside it and is written as text.
                        case >= TypeCode.SByte and <= TypeCode.Decimal:
                            cell.SetCellValue(Convert.ToDouble(value));
                            break;
                        default:
                            cell.SetCellValue(value.ToString());
                            break;
                    }
                }
            }

            return ToBytes(workbook);
        }
        #endregion

        private static byte[] ToBytes(IWorkbook workbook)
        {
            using (var stream = new MemoryStream())
            {
                workbook.Write(stream);
                return stream.ToArray();
            }
        }
    }
}
