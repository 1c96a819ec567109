/*
 * Assembles the ReportBuildContext for one audit. It loads the crawl, its previous crawl and the
 * active license through the accessor, primes the hint cache, and wraps the shared sample-URL
 * provider in a new caching layer for each context. A database session lease is taken only when
 * the crawl's database file exists, and ownership of that lease passes to the returned context,
 * whose Dispose releases it.
 */
using Dalrotix.Core.Api.Reports.Providers;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Logging;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Builds a <see cref="ReportBuildContext"/> from a long-lived accessor and sample-URL provider.
/// </summary>
public sealed class ReportBuildContextFactory : IReportBuildContextFactory
{
    private readonly IReportCrawlAccessor _accessor;
    private readonly ISampleUrlsProvider _sampleUrls;
    private readonly ILogger? _logger;

    public ReportBuildContextFactory(
        IReportCrawlAccessor accessor,
        ISampleUrlsProvider sampleUrls,
        ILogger? logger = null)
    {
        _accessor = accessor;
        _sampleUrls = sampleUrls;
        _logger = logger?.ForContext(GetType());
    }

    public ReportBuildContext Create(string auditUuid)
    {
        if (string.IsNullOrEmpty(auditUuid))
        {
            throw new ArgumentException("Audit UUID cannot be null or empty.", nameof(auditUuid));
        }

        var crawl = _accessor.LoadCrawl(auditUuid);
        var previousCrawl = _accessor.LoadPreviousCrawl(crawl);
        var license = _accessor.GetActiveLicense();

        var hintStats = crawl.HintStatistics;
        // When no previous crawl loads, the crawl's own stored previous statistics are used
        // instead, so HasPreviousAudit can be true while PreviousCrawl is null.
        var previousHintStats = previousCrawl?.HintStatistics ?? crawl.PreviousHintStatistics;
        var hasPreviousAudit = previousHintStats != null;

        ProcessDatabaseSessionLease? lease = null;
        // If the path is empty or the file is absent, no lease is taken and the hint cache is
        // loaded with a null session.
        if (!string.IsNullOrEmpty(crawl.DatabasePath) && File.Exists(crawl.DatabasePath))
        {
            var logger = _logger ?? LoggerInstance.Logger;
            lease = ProcessDatabaseSessionCache.AcquireScoped(crawl, logger);
            HintsClient.LoadCache(crawl, lease.Session, license);
        }
        else
        {
            HintsClient.LoadCache(crawl, null, license);
        }

        var hints = new HintsClient(crawl, license);
        var sampleUrls = new CachingSampleUrlsProvider(_sampleUrls);

        return new ReportBuildContext(
            crawl,
            previousCrawl,
            hintStats,
            previousHintStats,
            hasPreviousAudit,
            license,
            hints,
            sampleUrls,
            lease);
    }
}
