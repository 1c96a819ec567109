using Dalrotix.Core.Api.Reports.Providers;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.License.Abstractions;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Immutable state that report-data builders read. Constructed from the audit's crawl data and
/// consumed by every DataSet builder while it is in use.
/// </summary>
/// <param name="Crawl">The crawl currently being reported on.</param>
/// <param name="PreviousCrawl">The previous crawl (for comparison reports), or null if none.</param>
/// <param name="HintStatistics">Hint statistics for the current crawl.</param>
/// <param name="PreviousHintStatistics">Hint statistics for the previous crawl, if any.</param>
/// <param name="HasPreviousAudit">True if a previous audit exists.</param>
/// <param name="License">Active license tier for the customer running the report.</param>
/// <param name="Hints">Hints client for the crawl.</param>
/// <param name="SampleUrls">Sample URL provider, already wrapped with caching.</param>
public sealed class ReportBuildContext : IDisposable
{
    /// <summary>
    /// Null when the crawl has no database file. Otherwise the context owns the lease and releases
    /// it on dispose.
    /// </summary>
    private readonly ProcessDatabaseSessionLease? _lease;
    private bool _disposed;

    public ReportBuildContext(
        WebsiteAuditCrawl crawl,
        WebsiteAuditCrawl? previousCrawl,
        HintStatistics hintStatistics,
        HintStatistics? previousHintStatistics,
        bool hasPreviousAudit,
        LicenseType license,
        HintsClient hints,
        ISampleUrlsProvider sampleUrls,
        ProcessDatabaseSessionLease? lease)
    {
        Crawl = crawl;
        PreviousCrawl = previousCrawl;
        HintStatistics = hintStatistics;
        PreviousHintStatistics = previousHintStatistics;
        HasPreviousAudit = hasPreviousAudit;
        License = license;
        Hints = hints;
        SampleUrls = sampleUrls;
        _lease = lease;
    }

    public WebsiteAuditCrawl Crawl { get; }
    public WebsiteAuditCrawl? PreviousCrawl { get; }
    public HintStatistics HintStatistics { get; }
    public HintStatistics? PreviousHintStatistics { get; }
    public bool HasPreviousAudit { get; }
    public LicenseType License { get; }
    public HintsClient Hints { get; }
    public ISampleUrlsProvider SampleUrls { get; }
    /// <summary>
    /// Lets the cache tests check that eviction disposed the context.
    /// </summary>
    internal bool IsDisposed => _disposed;

    public void Dispose()
    {
        // Dispose is idempotent, so the lease is released at most once even if the cache and a
        // caller both dispose.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _lease?.Dispose();
    }
}
