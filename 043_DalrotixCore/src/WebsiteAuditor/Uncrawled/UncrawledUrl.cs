/*
 * Describes a URL that was found but not crawled, together with the reason, and turns its
 * UriSource into a display label.
 */
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.WebsiteAuditor.Uncrawled
{
    public sealed record UncrawledUrl
    {
        public string Url { get; set; }

        public string Source
        {
            get;
            private set;
        }

        public string Reason { get; set; }

        public UriSource UrlSource { get; set; }

        /// <summary>
        /// Source stays null until this method runs and is not recomputed when UrlSource changes,
        /// so call it after UrlSource is set. Both sitemap sources map to 'XML Sitemap', and any
        /// source not listed here becomes 'Crawler'.
        /// </summary>
        public void SetSource()
        {
            if (UrlSource == UriSource.XMLSitemap || UrlSource == UriSource.XMLSitemapHreflang)
            {
                Source = "XML Sitemap";
            }
            else if (UrlSource == UriSource.GoogleAnalytics)
            {
                Source = "Google Analytics";
            }
            else if (UrlSource == UriSource.GoogleSearchAnalytics)
            {
                Source = "Google Search Analytics";
            }
            else if (UrlSource == UriSource.UrlList)
            {
                Source = "URL List";
            }
            else
            {
                Source = "Crawler";
            }
        }
    }
}
