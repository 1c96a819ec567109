/*
 * An IProcess variant that does its work synchronously, given a crawl, its crawled log and a
 * cookie jar.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Cookies;

namespace Dalrotix.Core.Processing
{
    public interface IInlineProcess : IProcess
    {
        void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar);
    }
}
