using System.Collections;

namespace Evrerel.ImportExport
{
    /// <summary>
    /// Excel文件解析器
    /// </summary>
    public interface IExcelParser : IFileParser
    {
        /// <summary>
        /// 数据转换文件(Excel)
        /// </summary>
        /// <param name="source">数据</param>
        /// <param name="columns">导出列</param>
        /// <param name="sheetName">Excel工作表名</param>
        /// <returns></returns>
        byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, string sheetName = "Sheet1");
    }
}
