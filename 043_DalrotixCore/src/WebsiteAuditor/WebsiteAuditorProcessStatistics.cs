/*
 * Holds one snapshot of an audit process's progress for a crawl, as stored and read through the
 * statistics cache keyed on WebsiteAuditCrawlId.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.RateLimiting;
using Dalrotix.Core.Processing;

namespace Dalrotix.Core.WebsiteAuditor;

public class WebsiteAuditorProcessStatistics
{
    private int _completion;
    private string _jobStatus;

    public long WebsiteAuditCrawlId { get; set; }

    public string JobStatus
    {
        get => _jobStatus;
        set => _jobStatus = value;
    }

    public int Completion
    {
        // The raw value is kept and clamped only on read, so a stored 130 reads as 100 and -5
        // reads as 0.
        get => Math.Clamp(_completion, 0, 100);
        set => _completion = value;
    }

    public int ProcessesPerMinute { get; set; }

    public List<ProcessStatistics> ProcessStatistics { get; set; }

    public CrawledLog CrawledLog { get; set; }

    public string Log { get; set; }

    public string PausedReason { get; set; }

    public string LowMemoryReason { get; set; }

    /// <summary>
    /// Set to UTC time by the cache's Update and used for its three-hour expiry.
    /// </summary>
    public DateTime LastUpdated { get; set; }

    public RateLimitRecoverySnapshot RateLimitRecovery { get; set; }
}
