/*
 * Flat row that links one URL, keyed by its hash, to an hreflang label and its related labels and
 * URLs, with HTTP and crawl status.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.International.Models
{
    public sealed class UrlHreflangMatrix
    {
        /// <summary>
        /// Hreflangs and Urls below hold several values in a single string, not in collections.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
        public string Url { get; set; }
        public string Host { get; set; }

        // the label
        public string Hreflang { get; set; }

        // hreflang attached to URL
        public string Hreflangs { get; set; }

        // list of URLs
        public string Urls { get; set; }

        public int HttpStatus { get; set; }
        public CrawlStatus CrawlStatus { get; set; }
    }
}
