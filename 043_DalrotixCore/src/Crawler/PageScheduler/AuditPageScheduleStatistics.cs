/*
 * Mutable set of audit scheduling counters: scheduled and crawled totals, split into internal and
 * external, plus average time-to-first-byte and URL throughput figures, all as plain integer
 * properties.
 */
using System.Runtime.InteropServices;

namespace Dalrotix.Core.Crawler.PageScheduler;

[StructLayout(LayoutKind.Auto)]
public struct AuditPageScheduleStatistics
{
    public int TotalScheduled { get; set; }
    public int TotalCrawled { get; set; }

    public int TotalInternalScheduled { get; set; }
    public int TotalInternalCrawled { get; set; }

    public int TotalExternalScheduled { get; set; }
    public int TotalExternalCrawled { get; set; }
    
    public int AvgInternalTimeToFirstByteMs { get; set; }
    public int AvgExternalTimeToFirstByteMs { get; set; }
    public int AvgUrlsPerSecond { get; set; }
}
