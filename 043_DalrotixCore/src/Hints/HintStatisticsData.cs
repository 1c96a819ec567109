/*
 * Record linking one crawl's hint statistics to its audit and crawl ids, holding both a serialized
 * string and a HintStatistics object.
 */
using System;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Hints;

public sealed record HintStatisticsData
{
    public long Id { get; set; }

    public DateTime CreatedDate { get; set; }

    public long UnixDate { get; set; }

    public long WebsiteAuditId { get; set; }

    public long WebsiteAuditCrawlId { get; set; }

    public string SerializedHintStatistics { get; set; }
    
    public HintStatistics HintStatistics { get; set; }
}
