/*
 * Row model for the WebsiteAuditHistoricalData table. It links an audit and a crawl and holds
 * SerializedData with its parsed Data, and each new instance gets a hyphen-free Uuid.
 */
using System;
using Dalrotix.Common.Strings;

namespace Dalrotix.Core.Api.Data;

public sealed class WebsiteAuditHistoricalData
{
    public long Id { get; set; }
    public long WebsiteAuditId { get; set; }
    public long WebsiteAuditCrawlId { get; set; }
    public string SerializedData { get; set; }
    public WebsiteAuditHistoricalDataItem Data { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string Uuid { get; set; } = UuidFactory.NewNoHyphens();
}
