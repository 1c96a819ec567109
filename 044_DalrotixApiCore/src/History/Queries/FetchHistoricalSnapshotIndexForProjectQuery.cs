using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.History.Queries;

/// <summary>
/// One snapshot row of the predecessor-relation index: only the uuid, the crawl id, the
/// start date and the crawled_urls count of the stored payload. The predecessor
/// map spans every snapshot of the project, so this query reads the crawled_urls count out
/// of the serialized summary server side rather than materializing a potentially large
/// SerializedData string per row on every page read.
/// </summary>
public sealed class HistoricalSnapshotIndexRow
{
    public string Uuid { get; set; } = string.Empty;

    public long WebsiteAuditCrawlId { get; set; }

    public DateTime? StartDate { get; set; }

    public int CrawledUrls { get; set; }
}

/// <summary>
/// The completed-or-not signal per snapshot: crawled_urls greater than zero, the same
/// condition the history list applies. A never-finished crawl stores zeros and defaults,
/// so the count keeps it out of the predecessor chain; json_valid guards the extraction
/// against a payload that will not deserialize (the history service skips those rows,
/// so the index excludes them too).
/// </summary>
public sealed class FetchHistoricalSnapshotIndexForProjectQuery(long websiteAuditId)
    : IDatabaseQuery<IReadOnlyList<HistoricalSnapshotIndexRow>>
{
    public IReadOnlyList<HistoricalSnapshotIndexRow> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // Reading only the count keeps the payload out of memory for every row.
        var rows = connection.Query<HistoricalSnapshotIndexRow>(
            """
            SELECT Uuid, WebsiteAuditCrawlId, StartDate,
                   CASE WHEN SerializedData IS NOT NULL AND json_valid(SerializedData)
                        THEN COALESCE(
                            json_extract(SerializedData, '$.crawled_urls'),
                            json_extract(SerializedData, '$.crawledUrls'),
                            0)
                        ELSE 0 END AS CrawledUrls
            FROM WebsiteAuditHistoricalData
            WHERE WebsiteAuditId = @WebsiteAuditId
            ORDER BY Id
            """,
            new { WebsiteAuditId = websiteAuditId },
            transaction);

        return rows.ToImmutableList();
    }
}
