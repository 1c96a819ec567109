/*
 * Counts the UrlResource rows that a sitemap built from the given settings would include. These
 * are rows with UrlType 0, CrawlStatus 1 and Indexable 1, limited to the configured crawl sources.
 * Unless IncludeDownloadsSitemap is set, only ContentType 1 is counted.
 */
using System.Data;
using System.Security;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.XmlSitemaps
{
    internal class XmlSitemapGetUrlsCountQuery : IDatabaseQuery<int>
    {
        private readonly XmlSitemapGeneratorSettings _settings;

        public XmlSitemapGetUrlsCountQuery(XmlSitemapGeneratorSettings settings)
        {
            _settings = settings;
        }

        public int Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // When downloads are included, the null piece adds nothing and every content type
            // counts. With exactly one crawl source, the single CrawlSource value is bound instead
            // of the list, so the two settings must agree.
            var cmdText = @"
                SELECT
                    COUNT(0)
                FROM
                    UrlResource
                WHERE
                    UrlType = 0
                    AND CrawlStatus = 1
                    " + (_settings.IncludeDownloadsSitemap ? null : "AND ContentType = 1") + @"
                    AND Indexable = 1
                    " + (_settings.CrawlSources.Count == 1 ? "AND CrawlSource = @CrawlSource" : "AND CrawlSource IN @CrawlSources") + @"
                ORDER BY Id ASC";

            return connection.ExecuteScalarSafe<int>(cmdText, new { CrawlSources = _settings.CrawlSources, _settings.CrawlSource });
        }
    }
}
