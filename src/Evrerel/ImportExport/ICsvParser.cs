using System.Collections;

namespace Evrerel.ImportExport
{
    /// <summary>
    /// CSV文件解析器
    /// </summary>
    public interface ICsvParser : IFileParser
    {
        /// <summary>
        /// 数据转换文件(CSV)
        /// </summary>
        /// <param name="source">数据</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">是否包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, bool includeHeader = true, string splitString = ",", int spaceRow = 0);
    }
}
