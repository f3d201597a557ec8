using Microsoft.AspNetCore.Http;
using System.Collections;
using System.IO;
using System.Text.Json.Nodes;

namespace Evrerel.ImportExport
{
    /// <summary>
    /// Entry point for importing uploaded files and exporting data as spreadsheet, CSV or plain
    /// text.
    /// </summary>
    public interface IFileConverterService
    {
        /// <summary>
        /// 根据导入文件解析对象集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="file"></param>
        /// <param name="columns"></param>
        /// <param name="errorRows"></param>
        /// <param name="headerRow"></param>
        /// <param name="firstDataRow"></param>
        /// <param name="splitChars"></param>
        /// <returns></returns>
        IList<T> Parse<T>(IFormFile file, IList<FieldColumn<T>> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null)
           where T : class;

        /// <summary>
        /// 根据导入文件解析对象集合
        /// </summary>
        /// <param name="file"></param>
        /// <param name="columns"></param>
        /// <param name="errorRows"></param>
        /// <param name="headerRow"></param>
        /// <param name="firstDataRow"></param>
        /// <param name="splitChars"></param>
        /// <returns></returns>
        JsonArray Parse(IFormFile file, IList<FieldColumn> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null);

        /// <summary>
        /// 根据文件解析对象集合
        /// </summary>
        /// <param name="stream">文件数据流</param>
        /// <param name="parser">文件解析器</param>
        /// <param name="columns">导入字段列表</param>
        /// <param name="errorRows">错误结果</param>
        /// <param name="headerRow">标题行行，小于0表示不存在，默认值为1</param>
        /// <param name="firstDataRow">数据开始行，默认值为2</param>
        /// <param name="splitChars">分隔字符，不设置时根据导入类型进行分隔</param>
        /// <returns></returns>
        JsonArray Parse(Stream stream, IFileParser parser, IList<FieldColumn> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null);

        /// <summary>
        /// Chooses a parser for an uploaded file.
        /// </summary>
        IFileParser GetFileParser(IFormFile file);

        /// <summary>
        /// Chooses a parser from a file extension.
        /// </summary>
        IFileParser GetFileParser(string fileExt);

        /// <summary>
        /// 根据文件解析对象集合
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="stream"></param>
        /// <param name="parser"></param>
        /// <param name="columns"></param>
        /// <param name="errorRows"></param>
        /// <param name="headerRow"></param>
        /// <param name="firstDataRow"></param>
        /// <param name="splitChars"></param>
        /// <returns></returns>
        IList<T> Parse<T>(Stream stream, IFileParser parser, IList<FieldColumn<T>> columns, out Dictionary<int, string> errorRows, int headerRow = 1, int firstDataRow = 2, char[] splitChars = null)
            where T : class;

        /// <summary>
        /// 将数据转换为文件
        /// </summary>
        /// <param name="source">数据源</param>
        /// <param name="parser">数据转换类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="otherParams">其他参数</param>
        /// <returns></returns>
        byte[] ToFile(IEnumerable source, IFileParser parser, IList<ExportColumn> columns = null, Dictionary<string, object> otherParams = null);

        /// <summary>
        /// 将数据转换为Excel
        /// </summary>
        /// <param name="source">数据IEnumerable对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="sheetName">SheetName</param>
        /// <returns></returns>
        byte[] ToExcel(IEnumerable source, IList<ExportColumn> columns = null, string sheetName = "Sheet1");

        /// <summary>
        /// 将数据转换为Excel
        /// </summary>
        /// <param name="source">数据JsonObject对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="sheetName">SheetName</param>
        /// <returns></returns>
        byte[] ToExcel(JsonObject source, IList<ExportColumn> columns = null, string sheetName = "Sheet1");

        /// <summary>
        /// 将数据转换为Excel
        /// </summary>
        /// <param name="source">数据JsonArray对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="sheetName">SheetName</param>
        /// <returns></returns>
        byte[] ToExcel(JsonArray source, IList<ExportColumn> columns, string sheetName = "Sheet1");

        /// <summary>
        /// 将数据转换为Text
        /// </summary>
        /// <param name="source">数据IEnumerable对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        byte[] ToText(IEnumerable source, IList<ExportColumn> columns = null, bool includeHeader = false, string splitString = ",", int spaceRow = 0);

        /// <summary>
        /// 将数据转换为Text
        /// </summary>
        /// <param name="source">数据JsonObject对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        byte[] ToText(JsonObject source, IList<ExportColumn> columns = null, bool includeHeader = false, string splitString = ",", int spaceRow = 0);

        /// <summary>
        /// 将数据转换为Text
        /// </summary>
        /// <param name="source">数据JsonArray对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        byte[] ToText(JsonArray source, IList<ExportColumn> columns = null, bool includeHeader = false, string splitString = ",", int spaceRow = 0);

        /// <summary>
        /// 将数据转换为CSV
        /// </summary>
        /// <param name="source">数据IEnumerable对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        byte[] ToCsv(IEnumerable source, IList<ExportColumn> columns = null, bool includeHeader = true, string splitString = ",", int spaceRow = 0);

        /// <summary>
        /// 将数据转换为CSV
        /// </summary>
        /// <param name="source">数据JsonObject对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        byte[] ToCsv(JsonObject source, IList<ExportColumn> columns = null, bool includeHeader = true, string splitString = ",", int spaceRow = 0);

        /// <summary>
        /// 将数据转换为CSV
        /// </summary>
        /// <param name="source">数据JsonArray对象类型</param>
        /// <param name="columns">导出列</param>
        /// <param name="includeHeader">包含标题行</param>
        /// <param name="splitString">分隔符</param>
        /// <param name="spaceRow">数据行之间的空行数量</param>
        /// <returns></returns>
        byte[] ToCsv(JsonArray source, IList<ExportColumn> columns = null, bool includeHeader = true, string splitString = ",", int spaceRow = 0);

        /// <summary>
        /// 数据转换错误文件
        /// </summary>
        /// <param name="stream">文件数据流</param>
        /// <param name="parser">数据解析类型</param>
        /// <param name="errorRows">错误行和错误原因</param>
        /// <returns></returns>
        byte[] ToErrorFile(Stream stream, IFileParser parser, Dictionary<int, string> errorRows);

        /// <summary>
        /// 数据转换错误文件
        /// </summary>
        /// <param name="file">导入文件</param>
        /// <param name="errorRows">错误行和错误原因</param>
        /// <returns></returns>
        byte[] ToErrorFile(IFormFile file, Dictionary<int, string> errorRows);
    }
}
