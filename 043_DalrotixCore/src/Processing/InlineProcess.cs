/*
 * Abstract base for processes that run against one crawl, its crawled log and a cookie jar, and
 * report no progress state by default.
 */
using Serilog;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Cookies;

namespace Dalrotix.Core.Processing
{
    public abstract class InlineProcess : Process, IInlineProcess
    {
        protected InlineProcess(string description, ILogger logger)
            : base(description, logger)
        {
        }

        /// <summary>
        /// Returning null means an inline process exposes no progress state unless a subclass
        /// overrides this.
        /// </summary>
        public override object GetProgressState()
        {
            return null;
        }

        public abstract void Process(WebsiteAuditCrawl websiteAuditCrawl,
            CrawledLog crawledLog,
            CookieInfoJar cookieInfoJar);
    }
}
