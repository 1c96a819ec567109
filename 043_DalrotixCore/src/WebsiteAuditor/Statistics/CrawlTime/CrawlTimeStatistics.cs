/*
 * Forms the shared base for crawl-time statistics. TrackStatistics runs once per crawled URL: it
 * counts the URL in a CrawlStatistics instance and, for successfully crawled internal HTML pages,
 * adds their schema and search-feature counts. Indexable pages outside any pagination series then
 * pass their body, title, meta description, H1 and combined title-plus-meta hashes to abstract
 * Track methods. Subclasses decide how those hashes are stored, flushed, loaded, cleared and
 * streamed back as duplicate counts. Nothing is tracked at all when no configuration was supplied.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog;


namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime
{

    public abstract class CrawlTimeStatistics : ICrawlTimeStatistics
    {

        /// <summary>
        /// The public setter lets the totals object be replaced; TrackStatistics always writes to
        /// whichever instance is current.
        /// </summary>
        public CrawlStatistics CrawlStatistics { get; set; }

        /// <summary>
        /// Volatile so that a flag set by one crawler thread is visible to the others, which keeps
        /// the missing-configuration error from being logged for every URL.
        /// </summary>
        private volatile bool _reportedTrackingError;
        private readonly ILogger _logger;
        private readonly IWebsiteAuditorConfiguration _configuration;

        protected CrawlTimeStatistics(ILogger logger, IWebsiteAuditorConfiguration configuration = null)
        {
            // ForContext(GetType()) tags log events with the concrete subclass rather than this
            // base class.
            _logger = logger.ForContext(GetType());
            _configuration = configuration;

            this.CrawlStatistics = new CrawlStatistics();
        }

        public void TrackStatistics(UrlResource urlResource)
        {
            if (this._configuration == null)
            {
                // Error logged once as we need access to the configuration options, which should ALWAYS get injected
                if (!_reportedTrackingError)
                {
                    this._reportedTrackingError = true;
                    _logger.Error("Configuration is null, cannot track statistics for {Url}", urlResource.Url);
                }
                return;
            }

            // Every URL that reaches this point is counted, whatever its type, status or content
            // type; only the filter below limits the page-level counts.
            this.CrawlStatistics.IncrementUrls();

            if (urlResource.UrlType != UrlType.Internal || urlResource.CrawlStatus != CrawlStatus.Success ||
                urlResource.ContentType != ContentType.HTML)
            {
                return;
            }

            this.CrawlStatistics.IncrementInternalHtmlCounts(urlResource);

            // Only Indexable pages feed duplicate tracking; pages with any other status are
            // counted above but their hashes are never passed on.
            switch (urlResource.IndexableStatus)
            {
                case IndexableStatus.Indexable:
                    this.TrackDuplicateContentHashes(urlResource);
                    break;
            }
        }

        private void TrackDuplicateContentHashes(UrlResource urlResource)
        {
            // Pages with a pagination canonical or in a pagination series are left out of
            // duplicate tracking; == true treats a null flag as false.
            if ((urlResource.ContainPaginationsCanonical == true) || (urlResource.IsPartOfPaginationSeries == true))
            {
                return;
            }

            // With international analysis on, hreflang is lowercased so that 'en-GB' and 'en-gb'
            // match. With it off, null is passed for every page.
            string hrefLang = this._configuration.InternationalAnalysis ? urlResource.Hreflang?.ToLowerInvariant() : null;

            // A hash of 0 is treated like a missing one and is not tracked.
            if (urlResource.BodyTextHash is { } bodyTextHash && bodyTextHash != 0)
            {
                TrackContentHash(bodyTextHash, urlResource.UrlHash, hrefLang);
            }

            if (urlResource.TitleHash is { } titleHash && titleHash != 0)
            {
                TrackTitleHash(titleHash, urlResource.UrlHash, hrefLang);
            }

            if (urlResource.MetaDescriptionHash is { } metaDescriptionHash && metaDescriptionHash != 0)
            {
                TrackMetaDescriptionHash(metaDescriptionHash, urlResource.UrlHash, hrefLang);
            }

            if (urlResource.Header1Hash is { } h1Hash && h1Hash != 0)
            {
                TrackH1Hash(h1Hash, urlResource.UrlHash, hrefLang);
            }

            // The combined key is tracked only when both the title hash and the meta description
            // hash are present and non-zero.
            if (urlResource.TitleHash is { } titleHashForCombined && titleHashForCombined != 0 &&
                urlResource.MetaDescriptionHash is { } metaDescHashForCombined && metaDescHashForCombined != 0)
            {
                TrackTitleAndMetaDescriptionHash(titleHashForCombined, metaDescHashForCombined, urlResource.UrlHash, hrefLang);
            }
        }

        public abstract void TrackContentHash(long bodyTextHash, long urlHash, string hrefLang = null);

        public abstract void TrackTitleHash(long titleHash, long urlHash, string hrefLang = null);

        public abstract void TrackMetaDescriptionHash(long metaDescriptionHash, long urlHash, string hrefLang = null);

        public abstract void TrackH1Hash(long h1Hash, long urlHash, string hrefLang = null);

        public abstract void TrackTitleAndMetaDescriptionHash(long titleHash, long metaDescriptionHash, long urlHash, string hrefLang = null);

        public abstract Task FlushAsync(CancellationToken cancellationToken = default);

        public abstract IEnumerable<KeyValuePair<ResourceHashKey, int>> StreamDuplicateResourceCounts(CancellationToken cancellationToken = default);

        public abstract IEnumerable<KeyValuePair<ContentHashKey, DuplicateContentInfo>> StreamDuplicateContentCounts(
            bool hasHreflang,
            System.Action<string> logMessage = null,
            CancellationToken cancellationToken = default);

        public abstract int GetTrackedUrlCount();

        public abstract Task LoadStateAsync(CancellationToken cancellationToken = default);

        public abstract Task ClearAsync(CancellationToken cancellationToken = default);

        public abstract void Dispose();
    }
}
