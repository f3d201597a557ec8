/*
 * Chained registration for the text and CSV parsers. Each method uses TryAddSingleton, so it adds
 * its type only when no parser of that interface is registered yet, and returns the builder for
 * the next call.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;
using Evrerel.ImportExport;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Registers the parsers that IFileConverterService uses.
/// </summary>
public class FileConverterBuilder
{
    private readonly IServiceCollection _services;
    public FileConverterBuilder(IServiceCollection services)
    {
        _services = services;
    }

    public FileConverterBuilder AddTextParser<T>() where T : class, ITextParser
    {
        _services.TryAddSingleton<ITextParser, T>();
        return this;
    }

    public FileConverterBuilder AddCSVParser<T>() where T : class, ICsvParser
    {
        _services.TryAddSingleton<ICsvParser, T>();
        return this;
    }
}
