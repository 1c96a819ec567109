/*
 * Row shape for the recent-items query. The property names match the selected column names and
 * aliases, so Dapper can map each column by name.
 */
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;

namespace Dalrotix.Core.Crawler.Queries
{
    /// <summary>
    /// Represents a crawled page.
    /// </summary>
    public sealed class CrawledItem
    {
        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        public string Url { get; set; }

        public CrawlStatus CrawlStatus { get; set; }
        public int Depth { get; set; }
        public int HttpStatus { get; set; }
        public ContentType ContentType { get; set; }
        public IndexableStatus IndexableStatus { get; set; }
        /// <summary>
        /// Filled from the TimeToFirstByte column through its alias.
        /// </summary>
        public string RequestTime { get; set; }
        public UriSource UrlSource { get; set; }
    }
}
