/*
 * Loads the hints of a finished website audit crawl and works out which earlier crawl it can be
 * compared with. Load finds the crawl by UUID and rejects missing or unfinished crawls. It then
 * holds a scoped session lease while it loads the hint cache, fetches every hint and filters them
 * through FilterVisible. ResolvePreviousAudit takes a crawl already returned by Load and finds the
 * UUID of an earlier crawl. The result records and the hint exception are carried beside the
 * loader.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Audits.Mappers;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.Hints;

public sealed class AuditHintLoader
{
    /// <summary>
    /// The same license value is given to both the HintsClient constructor and LoadCache.
    /// </summary>
    private const LicenseType ComposeLicense = LicenseType.Platform;

    private readonly IMainDatabaseSession _session;
    private readonly ILogger _logger;

    public AuditHintLoader(IMainDatabaseSession session, ILogger logger)
    {
        _session = session;
        _logger  = logger.ForContext(GetType());
    }

    // Returns the crawl row together with its hints, so a caller needing the
    // crawl row as well never loads hints twice.
    public (WebsiteAuditCrawl Crawl, IReadOnlyList<Hint> Hints) Load(string auditId, HintType? type)
    {
        var crawl = _session.Query(new GetWebsiteAuditCrawlByUuidQuery(auditId));

        if (crawl is null)
            throw new AuditNotFoundException(auditId);

        if (crawl.Status != WebsiteAuditorStatus.Finished)
            throw new AuditNotFinishedException(auditId, AuditStatusMap.ToApi(crawl.Status));

        crawl.DeserializeAll();

        // The lease is disposed when Load returns, so FilterVisible's ToList materialises the
        // hints while the session is still held.
        using var lease   = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var       session = lease.Session;

        var client = new HintsClient(crawl, ComposeLicense);

        HintsClient.LoadCache(crawl, session, ComposeLicense);
        var all = client.FetchAllHints(session);

        return (crawl, FilterVisible(all, type));
    }

    /// <summary>
    /// Keeps only hints with Display set; a null type keeps every displayed hint, otherwise only
    /// hints of that type.
    /// </summary>
    public static List<Hint> FilterVisible(IEnumerable<Hint> hints, HintType? type) =>
        hints
            .Where(h => h.Display && (type is null || h.Type == type))
            .ToList();

    public (bool HasPrevious, string? PreviousAuditId) ResolvePreviousAudit(WebsiteAuditCrawl crawl)
    {
        // HasPrevious depends only on whether serialized previous statistics exist, not on whether
        // the lookups below find a crawl.
        var hasPrevious = !string.IsNullOrEmpty(crawl.SerializedPreviousHintStatistics);
        // Yields 0 when there are no previous statistics or no id, which skips the direct lookup.
        var previousCrawlId = crawl.PreviousHintStatistics?.WebsiteAuditCrawlId ?? 0L;

        var previous = previousCrawlId > 0
            ? _session.Query(new GetWebsiteAuditCrawlByIdQuery(previousCrawlId))
            : null;

        // Falls back to the audit's preceding crawl when the id was 0 or matched no row.
        previous ??= _session.Query(
            new GetPreviousWebsiteAuditCrawlQuery(crawl.WebsiteAuditId, crawl.Id));

        return (hasPrevious, previous?.Uuid);
    }
}

public sealed record HintListResult(
    IReadOnlyList<HintResponse> Items,
    int TotalItems,
    bool HasPrevious,
    string? PreviousAuditId);

public sealed record HintCategoryListResult(IReadOnlyList<HintCategoryResponse> Items);

public sealed class HintNotFoundException(string hintCode, string auditId)
    : Exception($"Hint '{hintCode}' was not found in audit '{auditId}'.")
{
    public string HintCode { get; } = hintCode;
    public string AuditId { get; }  = auditId;
}
