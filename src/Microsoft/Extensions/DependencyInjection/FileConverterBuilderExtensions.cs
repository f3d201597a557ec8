using Microsoft.Extensions.DependencyInjection.Extensions;
using Evrerel.ImportExport;
using System.Text;

namespace Microsoft.Extensions.DependencyInjection;

public static class FileConverterBuilderExtensions
{
    /// <summary>
    /// IFileConverterService实现类
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static FileConverterBuilder AddEvrerelFileConvert(this IServiceCollection services)
    {
        // TryAdd keeps any IFileConverterService registered earlier, so a custom implementation
        // added before this call is not replaced.
        services.TryAddSingleton<IFileConverterService, FileConverterService>();
        // The text parsers read and write GB2312, which .NET finds only through this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return new FileConverterBuilder(services);
    }

    public static FileConverterBuilder AddDefaultParser(this FileConverterBuilder builder)
    {
        // Registers only the text and CSV parsers; an IExcelParser must be added separately or
        // FileConverterService cannot be constructed.
        builder.AddTextParser<Evrerel.ImportExport.Parser.TextFileParser>();
        builder.AddCSVParser<Evrerel.ImportExport.Parser.CsvFileParser>();
        return builder;
    }
}
