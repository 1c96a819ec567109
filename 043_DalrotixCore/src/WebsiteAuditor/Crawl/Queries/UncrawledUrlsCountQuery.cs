/*
 * Reports how many URLs were not crawled, by reason: disallowed by indexability, still queued in
 * PageToCrawl, or listed in an XML sitemap with no crawl status. Each figure comes from its own
 * scalar count inside the caller's transaction, and Total adds the three together.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries
{
    public sealed class UncrawledUrlsCountQuery : IDatabaseQuery<UncrawledUrlsCountQuery.UncrawledUrlCounts>
    {
        /// <summary>
        /// The crawl argument is accepted but not stored or used.
        /// </summary>
        public UncrawledUrlsCountQuery(WebsiteAuditCrawl websiteAuditCrawl)
        {
        }

        public UncrawledUrlCounts Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var disallowed = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE IndexableStatus = @IndexableStatus", new { IndexableStatus = IndexableStatus.Disallowed }, transaction);
            var scheduled = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM PageToCrawl", null, transaction);
            // Sitemap entries count only while their CrawlStatus is NULL.
            var sitemapUrls = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM XmlSitemapUrl WHERE CrawlStatus IS NULL", null, transaction);
            
            return new UncrawledUrlCounts
            {
                Disallowed = disallowed,
                Scheduled = scheduled,
                SitemapUrls = sitemapUrls
            };
        }


        public sealed record UncrawledUrlCounts
        {
            public int Disallowed { get; set; }
            public int Scheduled { get; set; }
            public int SitemapUrls { get; set; }
            
            /// <summary>
            /// Sums the three counts; a URL that falls under more than one reason is counted once
            /// for each.
            /// </summary>
            public int Total => Disallowed + Scheduled + SitemapUrls;
        }
    }
}
