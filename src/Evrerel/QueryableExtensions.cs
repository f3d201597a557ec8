/*
 * Builds export column lists from the public properties of a query's element type, with an
 * optional function that maps each property name to its header and defaults to the name itself.
 */
using System.Reflection;
using Evrerel.ImportExport;

namespace Evrerel;

public static class QueryableExtensions
{
    public static List<ExportColumn> ToExportColumnList<T>(this IQueryable<T> source,Func<string,string> colNameFunc=null)where T:class
    {
        // Properties whose declaring type is named DynamicClass are skipped. The rest become
        // columns in the order GetProperties returns them.
        var props = source.ElementType.GetProperties().Where(f => f.DeclaringType.Name != "DynamicClass");

        colNameFunc ??= (s) => { return s; };
        return props.Select(s => new ExportColumn<T>(s.Name, colNameFunc == null ? s.Name : colNameFunc(s.Name))).ToList<ExportColumn>();
    }
    public static List<ExportColumn> ToExportColumnList<T>(this IEnumerable<T> source,Func<string,string> colNameFunc=null)where T:class
    {
        // Routes through AsQueryable so that both generic overloads share one implementation.
        return source.AsQueryable().ToExportColumnList(colNameFunc);
    }

    public static List<ExportColumn> ToExportColumnList(this IQueryable source, Func<string, string> colNameFunc = null)
    {
        var props = source.ElementType.GetProperties().Where(f => f.DeclaringType.Name != "DynamicClass");

        colNameFunc ??= (s) => { return s; };
        return props.Select(s => new ExportColumn(s.Name, source.ElementType, null, colNameFunc == null ? s.Name : colNameFunc(s.Name))).ToList();
    }
}
