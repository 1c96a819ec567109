using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Passes tabular source rows through to a <see cref="ReportDataset"/> with the shape
/// declared in the projection block: <c>Columns</c> is the ordered list of column names
/// and <c>Rows</c> is an <see cref="IRowSource"/> built from the source, which is
/// materialised once up front.
///
/// Source is expected to be an enumerable of rows (e.g. the <c>data.Data</c> of a CQS
/// list query). If the source is null or not enumerable, an empty row source is emitted.
///
/// Uniform rows: when every row is non-null, not a dictionary, and of the same .NET type,
/// the rows are handed to a <see cref="TypedRowSource"/> for that type.
///
/// Other rows: values are extracted in <c>Columns</c> order. Rows implementing
/// <see cref="IDictionary{TKey,TValue}"/> are read by key; other objects are read through
/// a per-type cached, case-insensitive name→<see cref="PropertyInfo"/> map. Missing keys,
/// missing properties and null rows yield null cells so column count stays constant across rows.
///
/// The manifest's <see cref="ProjectionBlock.MaxRows"/> (or <see cref="DefaultMaxRows"/>)
/// is passed to the row source to bound the number of rows it yields.
/// </summary>
public sealed class TableRowsProjection : IDatasetProjection
{
    public string Type => "tableRows";

    /// <summary>
    /// Default row cap applied when the manifest entry does not declare its own
    /// <see cref="ProjectionBlock.MaxRows"/>.
    /// </summary>
    public const int DefaultMaxRows = 10_000;

    /// <summary>
    /// This cache is separate from PropertyAccessorCache because lookups here are case-insensitive,
    /// so a column named "url" matches a property named Url.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> PropertyMapCache = new();

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var columns = manifest.Projection.Columns ?? new List<string>();
        // MaxRows only bounds what the row source yields; the whole source is still read into
        // memory below.
        var maxRows = manifest.Projection.MaxRows ?? DefaultMaxRows;

        // Materialise the source once up front. Linked CQS queries are deferred
        // IEnumerable chains, so enumerating them here avoids re-running the query
        // when the rows are emitted.
        var items = new List<object?>();
        // A null, string or non-enumerable source leaves items empty, which produces an empty row
        // source with the declared columns.
        if (sourceData is IEnumerable sourceEnumerable and not string)
        {
            foreach (var item in sourceEnumerable)
            {
                items.Add(item);
            }
        }
        IRowSource rows = BuildRowSource(items, columns, maxRows);

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = columns,
            Rows = rows,
        };
    }

    private static IRowSource BuildRowSource(List<object?> items, List<string> columns, int maxRows)
    {
        // Try the typed-POCO fast path first. Source must be a uniform non-null,
        // non-dictionary CLR type — otherwise fall through to the materialised path.
        if (TryUniformPocoType(items, out var pocoType))
        {
            var typedItems = new List<object>(items.Count);
            foreach (var item in items)
            {
                // The null-forgiving operator holds because TryUniformPocoType has already
                // rejected any null item.
                typedItems.Add(item!);
            }
            return new TypedRowSource(pocoType, typedItems, columns, maxRows);
        }

        // Dictionary / mixed-shape path: extract column values up front per item.
        var rows = new List<List<object?>>(items.Count);
        foreach (var item in items)
        {
            rows.Add(ExtractRow(item, columns));
        }
        return new MaterializedRowSource(rows, maxRows);
    }

    /// <summary>
    /// True when every item is non-null, is not an <see cref="IDictionary{TKey,TValue}"/>,
    /// and shares the same .NET type. Returns that shared type via the out parameter;
    /// <c>false</c> when at least one item is null (we'd lose null-row alignment), when
    /// shapes are mixed, or when there are no items.
    /// </summary>
    private static bool TryUniformPocoType(List<object?> items, out Type itemType)
    {
        itemType = null!;
        foreach (var item in items)
        {
            if (item is null) return false;
            // Only IDictionary<string, object?> is detected here; other dictionary types such as
            // Dictionary<string, int> are treated as POCOs and read through their properties.
            if (item is IDictionary<string, object?>) return false;

            var t = item.GetType();
            if (itemType is null)
            {
                itemType = t;
            }
            else if (itemType != t)
            {
                return false;
            }
        }
        // An empty list returns false, so an empty source always goes down the materialised path.
        return itemType is not null;
    }

    private static List<object?> ExtractRow(object? item, List<string> columns)
    {
        var row = new List<object?>(columns.Count);

        if (item is IDictionary<string, object?> dict)
        {
            // Dictionary path (covers OrderedDictionary, Dictionary<string,object?>, SortedDictionary, ...).
            // Missing keys yield a null cell so column count matches Columns.
            foreach (var col in columns)
            {
                // Dictionary keys are matched with that dictionary's own comparer, which is
                // usually case-sensitive, unlike the case-insensitive POCO path.
                row.Add(dict.TryGetValue(col, out var v) ? v : null);
            }
            return row;
        }

        if (item is null)
        {
            for (var i = 0; i < columns.Count; i++)
            {
                row.Add(null);
            }
            return row;
        }

        // POCO path: look up a cached name→PropertyInfo map for the row's runtime type.
        var map = PropertyMapCache.GetOrAdd(item.GetType(), BuildPropertyMap);
        foreach (var col in columns)
        {
            // Property values are read through reflection on every cell, and an exception thrown
            // by a getter propagates out of the projection.
            row.Add(map.TryGetValue(col, out var p) ? p.GetValue(item) : null);
        }
        return row;
    }

    private static Dictionary<string, PropertyInfo> BuildPropertyMap(Type type)
    {
        var map = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Plain assignment rather than Add keeps properties whose names differ only by case,
            // or that are hidden by name, from throwing; the last one enumerated wins.
            map[p.Name] = p;
        }
        return map;
    }
}
