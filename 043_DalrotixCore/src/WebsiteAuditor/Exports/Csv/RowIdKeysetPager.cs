using System;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

/// <summary>
/// Keyset-pages a rowid-ordered SQLite query (<c>WHERE rowid &gt; @LastRowId
/// ORDER BY rowid LIMIT @PageSize</c>) until a page comes back short.
/// </summary>
internal static class RowIdKeysetPager
{
    /// <param name="fetchPage">
    /// Fetches the next page strictly after the last rowid seen;
    /// must return <c>null</c> or empty when no rows remain.
    /// </param>
    /// <param name="rowIdOf">Reads the rowid the page was ORDERed by, per row.</param>
    /// <exception cref="InvalidOperationException">
    /// A full page did not advance the cursor, so the query is not rowid-ordered;
    /// fail fast instead of rescanning the same rows forever.
    /// </exception>
    public static IEnumerable<IReadOnlyList<T>> Pages<T>(
        Func<long, int, IReadOnlyList<T>> fetchPage,
        Func<T, long> rowIdOf,
        int pageSize)
    {
        // Arguments are checked on the first MoveNext, not at the call, because this is an
        // iterator method.
        ArgumentNullException.ThrowIfNull(fetchPage);
        ArgumentNullException.ThrowIfNull(rowIdOf);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        // Starting at 0 assumes rowids are positive, so the first fetch returns from the first
        // row.
        var lastRowId = 0L;

        while (true)
        {
            var page = fetchPage(lastRowId, pageSize);
            if (page is null || page.Count == 0)
                yield break;

            // The page is yielded before the advance check, so a caller sees a non-advancing page
            // once before the exception.
            yield return page;

            // Short page == end of data.
            if (page.Count < pageSize)
                yield break;

            // Only the last row's id is read; rows are assumed ascending, e.g. page ending at
            // rowid 500 makes the next fetch ask for rowid > 500.
            var pageLastRowId = rowIdOf(page[^1]);

            // Equal counts as no progress, since repeating the same cursor would return the same
            // page.
            if (pageLastRowId <= lastRowId)
            {
                throw new InvalidOperationException(
                    $"Keyset paging did not advance: last rowid {pageLastRowId} is not greater than {lastRowId}. " +
                    "The page query must order by rowid.");
            }

            lastRowId = pageLastRowId;
        }
    }
}
