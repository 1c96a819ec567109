/*
 * Finds an earlier completed crawl of the same website audit and looks up each URL of the current
 * crawl in that crawl's process database by URL hash. The main session lists completed crawls; the
 * current crawl's session supplies the URLs.
 */
using System;
using System.Linq;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.History.Queries;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.WebsiteAuditor.History {
    internal class AuditComparator {
        private readonly MainDatabaseSession _mainDatabaseSession;

        public AuditComparator(MainDatabaseSession mainDatabaseSession) {
            _mainDatabaseSession = mainDatabaseSession;
        }

        public void Compare(WebsiteAuditCrawl websiteAuditCrawl, ProcessDatabaseSession currentDatabaseSession) {
            var all = _mainDatabaseSession.Query(
                new FetchCompletedWebsiteAuditCrawlsQuery(websiteAuditCrawl.WebsiteAuditId));
            // An unfinished crawl is compared against crawls that finished before the present
            // moment.
            var finished = websiteAuditCrawl.Finished ?? DateTime.Now;
            var orderedEnumerable = all;
            // Takes the first crawl, in query order, that finished strictly earlier; with none,
            // there is nothing to compare.
            var websiteAuditCrawlToCompareTo =
                orderedEnumerable.FirstOrDefault(
                    w => w.Finished != null && w.Finished.Value < finished);
            if (websiteAuditCrawlToCompareTo == null)
                return;
            var previousDatabaseSession =
                new ProcessDatabaseSession(websiteAuditCrawlToCompareTo, Serilog.Log.Logger);
            // The break below ends this loop after one pass.
            while (true) {
                var urls =  currentDatabaseSession
                    .Query(new FetchUrlsToCompareQuery(0, long.MaxValue));
                foreach (var url in urls) {
                    var crawlStatusCode =
                        previousDatabaseSession
                            .Query(new GetUrlToCompareQuery(url.UrlHash));
                }
                break;
            }
        }
    }
}
