namespace Dalrotix.Core.WebsiteAuditor.Queries;

/// <summary>
/// The WebsiteAuditCrawl columns a WebsiteAuditCrawlListItem is read from, the same list the
/// paused and not-running list queries select.
/// </summary>
public static class WebsiteAuditCrawlListQueryFactory
{
    public const string ColumnNames = @"WebsiteAuditCrawl.Id,
                                    WebsiteAuditCrawl.WebsiteAuditId,
                                    WebsiteAuditCrawl.Url,
                                    WebsiteAuditCrawl.Created,
                                    WebsiteAuditCrawl.Status,
                                    WebsiteAuditCrawl.ArchiveState AS AwsArchiveState,
                                    WebsiteAuditCrawl.CrawledDisallowedUrls,
                                    WebsiteAuditCrawl.CrawledErrorUrls,
                                    WebsiteAuditCrawl.CrawledNotFoundUrls,
                                    WebsiteAuditCrawl.CrawledRedirectedUrls,
                                    WebsiteAuditCrawl.CrawledSuccessUrls,
                                    WebsiteAuditCrawl.CrawledTimedOutUrls,
                                    WebsiteAuditCrawl.CrawledUrls,
                                    WebsiteAuditCrawl.ExternalUrls,
                                    WebsiteAuditCrawl.InternalUrls,
                                    WebsiteAuditCrawl.ResourceUrls,
                                    WebsiteAuditCrawl.NumberOfAuditedUrls,
                                    WebsiteAuditCrawl.NumberOfQueuedUrls,
                                    WebsiteAuditCrawl.SerializedSettings,
                                    WebsiteAuditCrawl.SerializedHintStatistics,
                                    WebsiteAuditCrawl.DataDirectoryPath,
                                    WebsiteAuditCrawl.CompletionPercentage,
                                    WebsiteAuditCrawl.Notes,
                                    WebsiteAuditCrawl.DataSize,
                                    WebsiteAuditCrawl.ScheduledDateTime,
                                    WebsiteAuditCrawl.CloudArchiveState";
}
