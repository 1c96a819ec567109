/*
 * Redis-cached page scheduler for website audits that also owns a Redis-backed link scheduler and
 * an in-memory repository of blocked external hosts, exposing both to callers. Several
 * audit-specific operations only reset the finished and cancelled flags or do nothing. Disposal
 * shuts down the base scheduler and the link scheduler once.
 */
using Serilog;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;

namespace Dalrotix.Core.WebsiteAuditor;

public sealed class WebsiteAuditPageRedisCacheScheduler : PageSchedulerRedisCache, IWebsiteAuditPageScheduler
{
    private readonly ILinkScheduler                              _linkScheduler;
    private readonly InMemoryBlockedExternalHostErrorRepository  _blockedHostRepository = new();
    private          bool                                        _isWebsiteAuditPageSchedulerDisposed;

    public ILinkScheduler                       LinkScheduler               => _linkScheduler;
    public IBlockedExternalHostErrorRepository  BlockedExternalHostErrorRepository => _blockedHostRepository;

    public WebsiteAuditPageRedisCacheScheduler(
        ILogger                            logger,
        PageSchedulerRedisCacheOptions     pageSchedulerOptions,
        LinkSchedulerRedisCacheOptions?    linkSchedulerOptions = null) : base(logger, pageSchedulerOptions)
    {
        // When no link options are passed in, they are derived from the page scheduler options and
        // the link cache directory is logged.
        if (linkSchedulerOptions is null)
        {
            linkSchedulerOptions = LinkSchedulerRedisCacheOptionsFactory.Create(pageSchedulerOptions);
            logger.Information("[WebsiteAuditPageRedisCacheScheduler] [WebsiteAuditPageRedisCacheScheduler] Link cache database directory: {Path}",   linkSchedulerOptions.DataDirectory);
        }
        _linkScheduler = new LinkSchedulerRedisCache(logger, linkSchedulerOptions);
    }

    /// <summary>
    /// Only clears the finished and cancelled flags; no URLs are removed here.
    /// </summary>
    public void DeleteExcludedUrls()
    {
        IsFinished                           = false;
        IsCancelled                          = false;
    }

    /// <summary>
    /// Intentionally empty, so includeNotFounds has no effect.
    /// </summary>
    public void ReScheduleFailedUrls(bool includeNotFounds) { }

    public void BuildFromDataSource(int currentCrawlDepth = -1)
    {
        IsFinished               = false;
        IsCancelled              = false;
    }

    /// <summary>
    /// Clearing disposes the whole scheduler, including the link scheduler.
    /// </summary>
    public void Clear() => Dispose();

    /// <summary>
    /// Declared with new, so a call through a base-class reference runs only the base Dispose. The
    /// flag turns repeated calls into no-ops.
    /// </summary>
    public new void Dispose()
    {
        if (!_isWebsiteAuditPageSchedulerDisposed)
        {
            base.Dispose();
            _linkScheduler?.Dispose();
            _isWebsiteAuditPageSchedulerDisposed = true;
        }
    }
}
