/*
 * Serves three read-only views of a crawl's comparison with the previous audit, read from a
 * sidecar database next to the crawl database: a filtered, sorted and paged hint list, a capped
 * URL sample and a paged URL list. Each public method first looks up the crawl by audit UUID,
 * which throws when none exists, and derives the sidecar path. It returns an empty result with
 * HasPreviousAudit false unless previous hint statistics are stored and the sidecar file exists.
 * Otherwise it leases a cached session for the crawl and runs a query with the sidecar attached.
 * Every non-empty result carries the previous crawl's UUID.
 */
using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.LostAndFound.Mappers;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.LostAndFound;
using Dalrotix.Core.LostAndFound.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.IO;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Api.Core.LostAndFound;

/// <summary>
/// Lost &amp; Found hint list — read-only. Data is read from the LaF sidecar next to the crawl DB.
/// </summary>
public sealed class LostAndFoundService : ILostAndFoundService
{
    /// <summary>
    /// Main database session, used only to look up the crawl and its previous crawl; sidecar
    /// queries go through a separately leased per-crawl session.
    /// </summary>
    private readonly IMainDatabaseSession _session;
    private readonly ILogger _logger;

    public LostAndFoundService(IMainDatabaseSession session, ILogger logger)
    {
        _session = session;
        _logger = logger.ForContext(GetType());
    }

    public LostAndFoundHintListResult ListHints(ListLostAndFoundHintsRequest request)
    {
        var crawl = ResolveCrawl(request.AuditId);
        var lafDbPath = ResolveLostAndFoundDbPath(crawl);

        // Returning early here means no session is leased and no sidecar query runs when there is
        // nothing to compare against.
        if (!HasPreviousAudit(crawl, lafDbPath))
            return new LostAndFoundHintListResult(Array.Empty<LostAndFoundHintResponse>(), 0, false, null);

        // The lease is disposed when the method returns, after the aggregate query has finished
        // with it.
        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        // A null query result is treated as an empty list.
        var aggregates = leased.Session.QueryWithAttach(new GetLostAndFoundHintAggregatesQuery(crawl.Id, lafDbPath))
                         ?? new List<LostAndFoundHintAggregate>();

        var hints = BuildHintCatalog();
        var mapped = new List<LostAndFoundHintResponse>(aggregates.Count);
        foreach (var agg in aggregates)
        {
            // Aggregates whose hint id is missing from the catalog are dropped, so they never
            // count toward TotalItems.
            if (!hints.TryGetValue(agg.HintId, out var hint))
                continue;
            if (!LostAndFoundTypeMap.Matches(hint.WarningType, request.Type))
                continue;

            var dto = LostAndFoundHintMapper.ToResponse(agg, hint);
            // Category is checked after mapping because it is read from the response. A null
            // category means no filter, and the ordinal comparison is case-sensitive.
            if (request.Category is not null && !string.Equals(dto.Category, request.Category, StringComparison.Ordinal))
                continue;

            mapped.Add(dto);
        }

        var sorted = SortHints(mapped, request.Sort, request.Order);
        // The total is taken before paging. For example, with 23 matches, Page 3 and PageSize 10,
        // the query skips 20 and takes 3, and the total is 23.
        var total = sorted.Count;
        var page = sorted
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToList();

        return new LostAndFoundHintListResult(page, total, true, ResolvePreviousAuditUuid(crawl));
    }
    /// <summary>
    /// Row limit passed to the sample query; the sample always starts at offset 0.
    /// </summary>
    public const int MaxSampleUrls = 50;

    public LostAndFoundUrlSampleResult SampleUrls(SampleLostAndFoundUrlsRequest request)
    {
        var crawl = ResolveCrawl(request.AuditId);
        var lafDbPath = ResolveLostAndFoundDbPath(crawl);

        if (!HasPreviousAudit(crawl, lafDbPath))
            return new LostAndFoundUrlSampleResult(Array.Empty<LostAndFoundUrlResponse>(), false, null);

        var state = LostAndFoundStateMap.FromApi(request.State);
        // Null when no filter id is given or no hint matches it, and the query then receives null
        // for the hint index.
        var hintIndex = ResolveHintIndex(request.UrlFilterId);

        // Sample endpoint: bounded by DB LIMIT in the query.
        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var rows = leased.Session.QueryWithAttach(new GetLostAndFoundUrlsQuery(
                       crawl.Id,
                       lafDbPath,
                       crawl.DatabasePath,
                       state,
                       hintIndex,
                       MaxSampleUrls,
                       0)) ?? new List<LostAndFoundUrl>();

        return new LostAndFoundUrlSampleResult(
            rows.Select(LostAndFoundUrlMapper.ToResponse).ToList(),
            true,
            ResolvePreviousAuditUuid(crawl));
    }
    public LostAndFoundUrlListResult ListUrls(ListLostAndFoundUrlsRequest request)
    {
        var crawl = ResolveCrawl(request.AuditId);
        var lafDbPath = ResolveLostAndFoundDbPath(crawl);

        if (!HasPreviousAudit(crawl, lafDbPath))
            return new LostAndFoundUrlListResult(Array.Empty<LostAndFoundUrlResponse>(), 0, false, null);

        var state = LostAndFoundStateMap.FromApi(request.State);
        var hintIndex = ResolveHintIndex(request.UrlFilterId);
        // Page is 1-based, so Page 2 with PageSize 25 gives offset 25.
        var offset = (request.Page - 1) * request.PageSize;

        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);

        var page = leased.Session
                       .QueryWithAttach(new GetLostAndFoundUrlsQuery(
                           crawl.Id,
                           lafDbPath,
                           crawl.DatabasePath,
                           state,
                           hintIndex,
                           request.PageSize,
                           offset))
                       ?.Select(LostAndFoundUrlMapper.ToResponse)
                       .ToList()
                   ?? new List<LostAndFoundUrlResponse>();

        // The total is found by rerunning the same query with an int.MaxValue limit and offset 0,
        // then counting the rows it returns. If that query returns null, the current page's count
        // is used instead.
        var totalItems = leased.Session
                             .QueryWithAttach(new GetLostAndFoundUrlsQuery(
                                 crawl.Id,
                                 lafDbPath,
                                 crawl.DatabasePath,
                                 state,
                                 hintIndex,
                                 int.MaxValue,
                                 0))
                             ?.Count
                         ?? page.Count;

        return new LostAndFoundUrlListResult(page, totalItems, true, ResolvePreviousAuditUuid(crawl));
    }
    private WebsiteAuditCrawl ResolveCrawl(string auditId)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(auditId));
        if (crawl is null)
            throw new AuditNotFoundException(auditId);
        return crawl;
    }

    /// <summary>
    /// Places the sidecar beside the crawl database, so a database at /data/a/crawl.db gives
    /// /data/a/lost-and-found.db. Returns null when the crawl has no database path or the path has
    /// no directory part.
    /// </summary>
    private static string? ResolveLostAndFoundDbPath(WebsiteAuditCrawl crawl)
    {
        if (string.IsNullOrEmpty(crawl.DatabasePath))
            return null;

        var dir = Path.GetDirectoryName(crawl.DatabasePath);
        if (string.IsNullOrEmpty(dir))
            return null;

        return Path.Combine(dir, "lost-and-found.db");
    }

    /// <summary>
    /// Null when the main database has no earlier crawl for the same website audit.
    /// </summary>
    private string? ResolvePreviousAuditUuid(WebsiteAuditCrawl crawl)
        => _session.Query(new GetPreviousWebsiteAuditCrawlQuery(crawl.WebsiteAuditId, crawl.Id))?.Uuid;

    /// <summary>
    /// All three conditions must hold: stored previous hint statistics, a non-empty sidecar path
    /// and an existing sidecar file.
    /// </summary>
    private static bool HasPreviousAudit(WebsiteAuditCrawl crawl, string? lafDbPath)
        => !string.IsNullOrEmpty(crawl.SerializedPreviousHintStatistics)
           && !string.IsNullOrEmpty(lafDbPath)
           && File.Exists(lafDbPath);

    /// <summary>
    /// Scans the hint list in order and returns the index of the first hint whose id, converted
    /// with HintCode.ToApi, equals the filter id. Null entries, null ids and hints without an index
    /// are skipped.
    /// </summary>
    private static int? ResolveHintIndex(string? urlFilterId)
    {
        if (string.IsNullOrEmpty(urlFilterId))
            return null;
        var hints = HintsClient.Hints;
        if (hints is null)
            return null;
        foreach (var h in hints)
        {
            if (h?.Id is not null && h.HintIndex.HasValue
                                  && string.Equals(HintCode.ToApi(h.Id), urlFilterId, StringComparison.Ordinal))
                return h.HintIndex;
        }
        return null;
    }

    /// <summary>
    /// Keys hints by id with ordinal comparison. When ids repeat, the first occurrence is kept, and
    /// null entries or null ids are left out.
    /// </summary>
    private static Dictionary<string, Hint> BuildHintCatalog()
    {
        var hints = HintsClient.Hints;
        if (hints is null)
            return new Dictionary<string, Hint>(StringComparer.Ordinal);

        return hints
             .Where(h => h?.Id is not null)
             .GroupBy(h => h.Id!, StringComparer.Ordinal)
             .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    private static List<LostAndFoundHintResponse> SortHints(
        List<LostAndFoundHintResponse> hints, string? sort, string? order)
    {
        // Only the exact lowercase "asc" sorts ascending. Null, "ASC" or any other value sorts
        // descending.
        var asc = string.Equals(order, "asc", StringComparison.Ordinal);
        IOrderedEnumerable<LostAndFoundHintResponse> ordered = sort switch
        {
            "net_change" => asc
                ? hints.OrderBy(h => h.NetChange)
                : hints.OrderByDescending(h => h.NetChange),
            "hint_code" => asc
                ? hints.OrderBy(h => h.UrlFilterId, StringComparer.Ordinal)
                : hints.OrderByDescending(h => h.UrlFilterId, StringComparer.Ordinal),
            _ => asc  // default / "total_change"
                ? hints.OrderBy(h => h.TotalChange)
                : hints.OrderByDescending(h => h.TotalChange),
        };
        // Ties are always broken by UrlFilterId ascending, whatever the order, so equal keys keep
        // a fixed order across pages.
        return ordered.ThenBy(h => h.UrlFilterId, StringComparer.Ordinal).ToList();
    }
}
