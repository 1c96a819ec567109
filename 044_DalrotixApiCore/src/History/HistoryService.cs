using System.Text.Json.Nodes;
using Dalrotix.Api.Abstractions.V1.History.Requests;
using Dalrotix.Api.Core.Audits.Queries;
using Dalrotix.Api.Core.History.Mappers;
using Dalrotix.Api.Core.History.Queries;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Data;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.History;

/// <summary>
/// Default <see cref="IHistoryService"/>: queries the stored crawl snapshots and maps them
/// to the <c>/v1/projects/{project_id}/history</c> surface. List reads every snapshot of the
/// project and applies the date filters, ordering and pagination in memory; Get is a single
/// targeted read plus the summary deserialization.
/// </summary>
public sealed class HistoryService : IHistoryService
{
    private readonly IMainDatabaseSession _session;

    public HistoryService(IMainDatabaseSession session) => _session = session;

    public HistoryListResult List(ListHistoryRequest request)
    {
        // The project uuid resolves to the internal audit id first; an unknown project fails here
        // before any snapshot is read.
        var websiteAuditId = _session.Query(new GetWebsiteAuditIdByUuidQuery(request.ProjectId))
                             ?? throw new ProjectNotFoundException(request.ProjectId);

        // Every snapshot of the project is read with its payload, because completion is only known
        // after deserializing.
        var rows = _session.Query(new FetchHistoricalDataForProjectQuery(websiteAuditId));

        // Only completed snapshots (crawled_urls > 0) take part. The predecessor index spans
        // every completed snapshot, independent of the date filter, so a filtered window still
        // links to its true predecessor.
        var materialized = new List<WebsiteAuditHistoricalData>();
        var items = new List<(WebsiteAuditHistoricalData Row, WebsiteAuditHistoricalDataItem Item)>();
        foreach (var row in rows)
        {
            var item = Deserialize(row);
            // A null item covers both an empty payload and one that failed to deserialize; such
            // rows never reach the predecessor index either.
            if (item is null || item.CrawledUrls <= 0)
            {
                continue; // never-completed crawl: no inspection data, skip in the list
            }

            // Added before the date checks so out-of-window snapshots still serve as predecessors
            // of rows inside the window.
            materialized.Add(row);
            if (request.StartDateFrom is not null && row.StartDate < request.StartDateFrom)
            {
                continue;
            }

            if (request.StartDateTo is not null && row.StartDate > request.StartDateTo)
            {
                continue;
            }

            items.Add((row, item));
        }

        // Any value other than exactly "asc", including null, sorts newest first; a null start
        // date sorts as the earliest.
        var ordered = string.Equals(request.Order, "asc", StringComparison.Ordinal)
            ? items.OrderBy(x => x.Row.StartDate ?? DateTime.MinValue)
            : items.OrderByDescending(x => x.Row.StartDate ?? DateTime.MinValue);

        // Built from the completed rows only, in start-date order, not the order read.
        var predecessors = BuildPredecessorIndex(materialized.Select(r => (r.Uuid, r.WebsiteAuditCrawlId, r.StartDate)));

        // Resolve each crawl's uuid once for the page window (previous_crawl.id is the
        // predecessor's crawl_uuid, not its internal id).
        var uuids = new Dictionary<long, string>();
        // Page is at least 1 and page size at most 100 after validation; page 3 of size 20 skips
        // 40 rows. A page past the end yields an empty list with the full total.
        var page = ordered
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(x => BuildItem(x.Row, x.Item, request.ProjectId,
                predecessors.GetValueOrDefault(x.Row.Uuid), uuids, detail: false))
            .ToList();

        // The total counts filtered items, not just the returned page.
        return new HistoryListResult(page, items.Count);
    }

    public JsonObject? Get(GetHistoryRequest request)
    {
        var websiteAuditId = _session.Query(new GetWebsiteAuditIdByUuidQuery(request.ProjectId))
                             ?? throw new ProjectNotFoundException(request.ProjectId);

        var row = _session.Query(new GetHistoricalDataByUuidQuery(request.HistoryId))
                  // The uuid must resolve to a snapshot of this project.
                  ?? throw new HistoryNotFoundException(request.HistoryId);

        // A snapshot of another project is reported as not found, so its existence is not
        // revealed.
        if (row.WebsiteAuditId != websiteAuditId)
        {
            throw new HistoryNotFoundException(request.HistoryId);
        }

        // An unreadable payload is also not found; unlike the list, a zero crawled_urls count is
        // still returned here.
        var item = Deserialize(row) ?? throw new HistoryNotFoundException(request.HistoryId);

        // Uses the lightweight index and the same crawled_urls > 0 rule, so the link matches the
        // one the list would give.
        var previousCrawlId = PreviousCrawlIdOf(
            _session.Query(new FetchHistoricalSnapshotIndexForProjectQuery(row.WebsiteAuditId)).Where(r => r.CrawledUrls > 0),
            row.Uuid,
            row.StartDate);

        // The single read resolves its crawl uuids with a fresh cache.
        return BuildItem(row, item, request.ProjectId, previousCrawlId, new Dictionary<long, string>(), detail: true);
    }

    /// <summary>
    /// Maps each completed snapshot's uuid to the crawl id of its predecessor: the last
    /// completed snapshot with an earlier start date. Snapshots that share a start date share
    /// one predecessor, and the earliest ones map to null. The index spans every completed
    /// snapshot, independent of any date filter, so filtered list windows keep that link.
    /// </summary>
    private static Dictionary<string, long?> BuildPredecessorIndex(
        IEnumerable<(string Uuid, long CrawlId, DateTime? StartDate)> completed)
    {
        // OrderBy is stable, so ties keep the id order of the query; null dates count as the
        // earliest.
        var ordered = completed.OrderBy(r => r.StartDate ?? DateTime.MinValue).ToList();
        var index = new Dictionary<string, long?>(ordered.Count, StringComparer.Ordinal);
        var i = 0;
        while (i < ordered.Count)
        {
            // Walk the whole window of rows that tie on start date: each gets the row just
            // before the window as its predecessor.
            var date = ordered[i].StartDate ?? DateTime.MinValue;
            // The row just before the tie window; null when the window starts the sequence.
            var previous = i > 0 ? (long?)ordered[i - 1].CrawlId : null;
            while (i < ordered.Count && (ordered[i].StartDate ?? DateTime.MinValue) == date)
            {
                index[ordered[i].Uuid] = previous;
                i++;
            }
        }

        return index;
    }

    /// <summary>
    /// The crawl id of the latest completed snapshot that started before the given one; among
    /// rows tying on that start date, the first one read wins.
    /// </summary>
    private static long? PreviousCrawlIdOf(
        IEnumerable<HistoricalSnapshotIndexRow> completedRows,
        string uuid,
        DateTime? startDate)
    {
        var start = startDate ?? DateTime.MinValue;
        HistoricalSnapshotIndexRow? previous = null;
        foreach (var r in completedRows)
        {
            if (string.Equals(r.Uuid, uuid, StringComparison.Ordinal))
            {
                continue;
            }

            var rStart = r.StartDate ?? DateTime.MinValue;
            // Ties on start date are skipped, matching the shared predecessor of the list index.
            if (rStart >= start)
            {
                continue; // not earlier
            }

            // Strictly greater keeps the first row read among equals.
            if (previous is null || rStart > (previous.StartDate ?? DateTime.MinValue))
            {
                previous = r;
            }
        }

        return previous?.WebsiteAuditCrawlId;
    }

    private JsonObject BuildItem(WebsiteAuditHistoricalData row, WebsiteAuditHistoricalDataItem item, string projectId,
        long? previousCrawlId, Dictionary<long, string> uuidsByCrawlId, bool detail)
    {
        var crawlUuid = ResolveCrawlUuid(row.WebsiteAuditCrawlId, uuidsByCrawlId);
        // hasPrevious is passed separately from the resolved uuid.
        var previousUuid = previousCrawlId is null ? null : ResolveCrawlUuid(previousCrawlId.Value, uuidsByCrawlId);
        // projectId is from the authenticated request, never a serialized value.
        return HistoryJsonBuilder.Build(item, row.Uuid, crawlUuid, previousUuid, previousCrawlId.HasValue, projectId,
            detail);
    }

    /// <summary>
    /// A snapshot's crawl id as its uuid, batched per call: the window read resolves each
    /// distinct crawl id once into the supplied cache, the single read resolves its own.
    /// </summary>
    private string ResolveCrawlUuid(long crawlId, Dictionary<long, string> uuidsByCrawlId)
    {
        if (uuidsByCrawlId.TryGetValue(crawlId, out var cached))
        {
            return cached;
        }

        // One query per distinct crawl id; the cache caps it at one per id per request.
        var uuid = _session.Query(new GetCrawlUuidByIdQuery(crawlId));
        uuidsByCrawlId[crawlId] = uuid;
        return uuid;
    }

    /// <summary>
    /// The serialized summary read into the client's projection class. Null for a row with
    /// no payload or one that will not deserialize.
    /// </summary>
    private static WebsiteAuditHistoricalDataItem? Deserialize(WebsiteAuditHistoricalData row)
    {
        if (row.SerializedData.IsNullOrEmpty())
        {
            return null;
        }

        try
        {
            return JsonHelper.Deserialize<WebsiteAuditHistoricalDataItem>(row.SerializedData!,
                DefaultJsonSerializerOptions.SnakeCaseJsonSerializerOptions);
        }
        catch
        {
            return null;
        }
    }
}
