namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Resolves the <c>return_columns</c> returned per-URL row.
/// </summary>
public static class UrlColumns
{
    /// <summary>
    /// Shipped defaults when <c>return_columns</c> is omitted.
    /// </summary>
    public static readonly IReadOnlyList<string> Default = [
        "Url", "UrlHash", "HttpStatus", "Title", "Depth", "CrawlStatus",
    ];

    /// <summary>
    /// Returns the caller's requested columns (distinct, order preserved), or the defaults
    /// when none/empty are supplied.
    /// </summary>
    public static IReadOnlyList<string> Resolve(IReadOnlyList<string>? requested)
    {
        if (requested is null || requested.Count == 0)
        {
            return Default;
        }

        // Comparison is ordinal, so "url" and "Url" are kept as two separate columns.
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> list = new(requested.Count);
        foreach (string column in requested)
        {
            // Ignore blank / whitespace-only entries and drop repeats so the projection
            // stays a well-formed list even if the caller repeats a column.
            if (string.IsNullOrWhiteSpace(column))
            {
                continue;
            }

            if (seen.Add(column))
            {
                list.Add(column);
            }
        }

        // If every entry was blank, fall back to the defaults so the projection is never empty.
        return list.Count == 0 ? Default : list;
    }

    /// <summary>
    /// Merges sort fields into the projection, preserving first-seen order and skipping
    /// fields already requested.
    /// </summary>
    public static IReadOnlyList<string> WithSortColumns(
        IReadOnlyList<string> returnColumns,
        IReadOnlyList<Dalrotix.Api.Abstractions.V1.Urls.Requests.SortField> sort)
    {
        // Seeding with the return columns keeps requested columns first. For example, [Url, Title]
        // sorted by Title, Depth gives [Url, Title, Depth].
        HashSet<string> seen = new(returnColumns, StringComparer.Ordinal);
        List<string> merged = new(returnColumns);
        foreach (Dalrotix.Api.Abstractions.V1.Urls.Requests.SortField field in sort)
        {
            if (seen.Add(field.Field))
            {
                merged.Add(field.Field);
            }
        }

        return merged;
    }
}
