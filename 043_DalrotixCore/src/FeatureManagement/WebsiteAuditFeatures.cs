/*
 * Wraps a crawl in a view whose answers come from the crawl's recorded version: the database cache
 * is allowed only for cloud runs of major version 9 or later.
 */
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.FeatureManagement;

public static class WebsiteAuditFeatures
{
    public static WebsiteAuditCrawlFeatures Features(this WebsiteAuditCrawl crawl) => new(crawl);

    public sealed class WebsiteAuditCrawlFeatures
    {
        private readonly WebsiteAuditCrawl _crawl;

        public WebsiteAuditCrawlFeatures(WebsiteAuditCrawl crawl) => _crawl = crawl;

        public bool CanUseDatabaseCache(bool isCloud)
        {
            return isCloud && _crawl.VersionMajor > 8;
        }
    }
}
