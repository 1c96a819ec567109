/*
 * Reads one Id range of sitemap-eligible UrlResource rows and maps them to XmlSitemapUrl objects.
 * Depending on queryDownloads, the rows are either regular pages (ContentType 1) or downloads
 * (every other content type). The range is half-open, so callers can page through the table in Id
 * order. For example, startId 1 and endId 1001 cover Ids 1 to 1000, and the next page starts at
 * 1001. Each result's Encoded properties give text ready to write into XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.XmlSitemaps
{
    internal class XmlSitemapGetUrlsQuery : IDatabaseQuery<IEnumerable<XmlSitemapUrl>>
    {
        private readonly XmlSitemapGeneratorSettings _settings;
        private readonly long _startId;
        private readonly long _endId;
        private readonly bool _queryDownloads;

        public XmlSitemapGetUrlsQuery(XmlSitemapGeneratorSettings settings, long startId, long endId, bool queryDownloads)
        {
            _settings = settings;
            _startId = startId;
            _endId = endId;
            _queryDownloads = queryDownloads;
        }

        public IEnumerable<XmlSitemapUrl> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // As in the count query, a single crawl source is compared with = against CrawlSource,
            // and several are matched with IN against the CrawlSources list.
            var cmdText = @"
                SELECT
                    Id,
                    Url,
                    UrlHash,
                    Depth,
                    LastModified,
                    UrlType
                FROM
                    UrlResource
                WHERE
                    Id >= @StartId
                    AND Id < @EndId
                    AND UrlType = 0
                    AND CrawlStatus = 1
                    " + (_queryDownloads ? "AND ContentType <> 1" : "AND ContentType = 1") + @"
                    AND Indexable = 1
                    " + (_settings.CrawlSources.Count == 1 ? "AND CrawlSource = @CrawlSource" : "AND CrawlSource IN @CrawlSources") + @"
                ORDER BY Id ASC";

            return connection.Query<XmlSitemapUrl>(cmdText, new
            {
                CrawlSources = _settings.CrawlSources,
                _settings.CrawlSource,
                StartId = _startId,
                EndId = _endId
            });
        }
    }

    public class XmlSitemapUrl
    {
        public long Id { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Percent-escapes characters not allowed in a URI, then replaces XML special characters
        /// with entities; for example, "a &amp; b" becomes "a%20&amp;%20b" and then
        /// "a%20&amp;amp;%20b". A null Url throws.
        /// </summary>
        public string EncodedUrl => SecurityElement.Escape(System.Uri.EscapeUriString(Url));

        public string UrlHash { get; set; }
        public int Depth { get; set; }
        public DateTime? LastModified { get; set; }
        public string AltText { get; set; }

        /// <summary>
        /// AltText is not selected by the query above, so it stays null unless set elsewhere;
        /// SecurityElement.Escape returns null for null input.
        /// </summary>
        public string EncodedAltText => SecurityElement.Escape(AltText);
        public UrlType UrlType { get; set; }
    }
}
