using Dalrotix.Core.Crawler;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.LostAndFound
{
    /// <summary>
    /// Represents the comparison state of a URL between two crawls.
    /// Changed from bit flags to enum for optimal performance.
    /// </summary>
    public enum LostAndFoundState : byte
    {
        /// <summary>URL exists in both crawls</summary>
        Remained = 0,

        /// <summary>URL exists in Newer crawl but not Older crawl</summary>
        New = 2,

        /// <summary>URL exists in Older crawl but not Newer crawl</summary>
        NotFound = 4,

        /// <summary>URL exists in a different crawl</summary>
        Added = 6,

        /// <summary>URL is removed from a different crawl</summary>
        Removed = 8,

        /// <summary>URL is fixed from a different crawl</summary>
        Fixed = 10
    }

    /// <summary>
    /// Represents a URL with Lost and Found comparison data.
    /// Used with Dapper for efficient SQLite queries.
    /// </summary>
    public sealed class LostAndFoundUrl
    {
        public long UriHash { get; set; }

        [ReportColumn(
            "URL",
            "URL",
            null,
            "--",
            new[] { ReportUrlScope.Internal })]
        public LostAndFoundState LostAndFoundState { get; set; }

        [ReportColumn(
            "URL",
            "URL",
            null,
            "--",
            new[] { ReportUrlScope.Internal })]
        public string? Url { get; set; }

        [ReportColumn(
            "Crawl Status",
            "URL",
            null,
            Dalrotix.Core.Crawler.CrawlStatus.Error,
            new[] { ReportUrlScope.Internal })]
        public CrawlStatus? CrawlStatus { get; set; }

        [ReportColumn(
            "HTTP Status Code",
            "HTTP Response",
            "HTTP Status",
            null,
            new[] { ReportUrlScope.Internal })]
        [QueryFilter("e.g. 404", 100, 600)]
        public int? HttpStatus { get; set; }


        [ReportColumn(
            "Indexable Status",
            "Indexability",
            "Robots Directives",
            Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus.Indexable,
            new[] { ReportUrlScope.InternalBeyondLimit, ReportUrlScope.External })]
        public IndexableStatus? IndexableStatus { get; set; }


        [ReportColumn(
            "Crawl Source",
            "Source",
            null,
            Dalrotix.Core.Crawler.CrawlSource.Crawler,
            new[] { ReportUrlScope.Internal })]
        public CrawlSource? CrawlSource { get; set; }

        [ReportColumn(
            "URL Source",
            "Source",
            null,
            Dalrotix.Core.Uris.UriSource.Anchor,
            new[] { ReportUrlScope.Internal })]
        public Dalrotix.Core.Uris.UriSource? UrlSource { get; set; }


        [ReportColumn(
            "URL Rank",
            "Links",
            "Links Pointing at URL",
            0,
            new[] { ReportUrlScope.InternalBeyondLimit })]
        public int? InternalFollowedInlinkUrlPercentile { get; set; }

    }
}
