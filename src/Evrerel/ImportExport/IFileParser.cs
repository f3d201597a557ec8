using System.Collections;
using System.IO;

namespace Evrerel.ImportExport
{
    /// <summary>
    /// 文件解析器：把文件读成行，并把数据写成文件
    /// </summary>
    public interface IFileParser
    {
        /// <summary>
        /// 解析文件
        /// </summary>
        /// <param name="stream">文件数据流</param>
        /// <param name="headerRow">标题行，小于1表示不存在，默认值为1</param>
        /// <param name="firstDataRow">数据开始行，默认值为2</param>
        /// <param name="splitChars">分隔字符，不设置时根据导入类型进行分隔</param>
        /// <param name="columns">导入列</param>
        /// <returns></returns>
        IList<Row> Parse(Stream stream, int headerRow = 1, int firstDataRow = 2, char[]? splitChars = null, IList<FieldColumn>? columns = null);

        /// <summary>
        /// 生成错误文件
        /// </summary>
        /// <param name="stream">原始文件流</param>
        /// <param name="errorRows">错误行和错误原因</param>
        /// <returns></returns>
        byte[] ToErrorFile(Stream stream, Dictionary<int, string> errorRows);

        /// <summary>
        /// 数据转换文件
        /// </summary>
        /// <param name="source">数据</param>
        /// <param name="columns">导出列</param>
        /// <param name="otherParams">其他参数</param>
        /// <returns></returns>
        byte[] ToFile(IEnumerable source, IList<ExportColumn> columns, Dictionary<string, object>? otherParams = null);
    }
}
