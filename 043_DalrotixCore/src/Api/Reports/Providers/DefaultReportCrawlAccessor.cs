/*
 * Loads website audit crawls for reporting from the main database. Each call opens its own DI
 * scope to resolve a database session, and that scope is disposed when the call returns. Crawls
 * are returned only after DeserializeAll. The previous crawl is found by the id stored in
 * PreviousHintStatistics, with a fallback query by audit id and current crawl id. The accessor
 * also reports the active subscription license type and looks up a saved query in the crawl's own
 * database through a scoped session lease.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Reports.Providers;

public sealed class DefaultReportCrawlAccessor : IReportCrawlAccessor
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILicenseClientContext _licenseClientContext;
    private readonly ILogger _logger;

    public DefaultReportCrawlAccessor(
        IServiceScopeFactory scopeFactory,
        ILicenseClientContext licenseClientContext,
        ILogger logger)
    {
        _scopeFactory = scopeFactory;
        _licenseClientContext = licenseClientContext;
        // ForContext tags every log event from this accessor with its type.
        _logger = logger.ForContext(GetType());
    }

    public WebsiteAuditCrawl LoadCrawl(string auditUuid)
    {
        // A null or empty UUID fails before any scope is created.
        if (string.IsNullOrEmpty(auditUuid))
        {
            throw new ArgumentException("Audit UUID cannot be null or empty.", nameof(auditUuid));
        }

        using var scope = _scopeFactory.CreateScope();
        var session = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>();

        var crawl = session.Query(new GetWebsiteAuditCrawlByUuidQuery(auditUuid));
        if (crawl is null)
        {
            throw new InvalidOperationException($"Website audit crawl with UUID '{auditUuid}' not found.");
        }

        crawl.DeserializeAll();

        return crawl;
    }

    public WebsiteAuditCrawl? LoadPreviousCrawl(WebsiteAuditCrawl currentCrawl)
    {
        if (currentCrawl is null)
        {
            return null;
        }

        using var scope = _scopeFactory.CreateScope();
        var session = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>();

        // A missing statistics object and a stored id of 0 both lead to the fallback query,
        // because ids at or below zero are never looked up directly.
        var previousCrawlId = currentCrawl.PreviousHintStatistics?.WebsiteAuditCrawlId ?? 0;

        WebsiteAuditCrawl? previousCrawl = null;
        if (previousCrawlId > 0)
        {
            previousCrawl = session.Query(new GetWebsiteAuditCrawlByIdQuery(previousCrawlId));
        }

        // Fall back to most-recent prior crawl on the same audit when no stored ref exists.
        previousCrawl ??= session.Query(new GetPreviousWebsiteAuditCrawlQuery(currentCrawl.WebsiteAuditId, currentCrawl.Id));

        // Any result whose Id is 0 or less is treated as not found and turned into null.
        if (previousCrawl is null || previousCrawl.Id <= 0)
        {
            return null;
        }

        previousCrawl.DeserializeAll();

        return previousCrawl;
    }

    public LicenseType GetActiveLicense()
    {
        // Read from the license context on every call and not cached here.
        return _licenseClientContext.SubscriptionLicense.Type;
    }

    /// <summary>
    /// Acquires the per-crawl scoped session via <see cref="ProcessDatabaseSessionCache.AcquireScoped"/>,
    /// reads the saved-query bag through <see cref="SavedQueryCache.FetchSavedQueries"/>, and returns
    /// the entry that matches <paramref name="key"/>. Returns <c>null</c> on a miss or an empty key.
    /// </summary>
    public object? FetchSavedQuery(WebsiteAuditCrawl crawl, string key)
    {
        if (crawl is null)
        {
            throw new ArgumentNullException(nameof(crawl));
        }

        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        using var leased = ProcessDatabaseSessionCache.AcquireScoped(crawl, _logger);
        var bag = SavedQueryCache.FetchSavedQueries(leased.Session);
        return bag.TryGetValue(key, out var value) ? value : null;
    }
}
