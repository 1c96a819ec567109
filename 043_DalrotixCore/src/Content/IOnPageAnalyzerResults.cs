/*
 * Holds the on-page analysis of one URL: checks on the URL's shape, link and element counts, page
 * size and readability, plus title, description, canonical, prev, next, alternate, robots,
 * OpenGraph and Twitter card data. Most counts are short?, so they hold at most 32767 and read
 * null until set. Many tags are stored as a value paired with a count member. Where a setting has
 * both Header members and Rel or Meta members, each source keeps its own fields.
 */
namespace Dalrotix.Core.Content
{
    internal interface IOnPageAnalyzerResults
    {
        // Url
        long UrlHash { get; set; }

        string UrlScheme { get; set; }
        
        string UrlFile { get; set; }

        string UrlPath { get; set; }
        
        string UrlQuery { get; set; }

        /// <summary>
        /// short? holds up to 32767, the longest URL length this member can record.
        /// </summary>
        short? UrlLength { get; set; }

        bool? UrlPathContainsdecimalSlash { get; set; }
        
        bool? UrlPathContainsRepetitiveElements { get; set; }

        bool? UrlContainsNonAsciiCharacters { get; set; }

        bool? UrlQueryStringContainsRepetitiveParameters { get; set; }
        
        short? UrlQueryStringCount { get; set; }

        // Links
        int? ExternalLinkCount { get; set; }

        /// <summary>
        /// Link counts use int? rather than short?, so they can go past 32767.
        /// </summary>
        int? InternalLinkCount { get; set; }

        int? MailtoLinkCount { get; set; }

        // Page
        decimal? TotalBytesCount { get; set; }

        /// <summary>
        /// Byte counts and the ratio are decimal?, the nullable form of IContent's non-nullable
        /// decimal byte fields.
        /// </summary>
        decimal? HtmlBytesCount { get; set; }

        decimal? TextBytesCount { get; set; }

        decimal? HtmlTextRatio { get; set; }

        string Langugage { get; set; }

        string Header1 { get; set; }
        
        /// <summary>
        /// Title, Header1 and the meta description each keep their text, a string hash, a short?
        /// length and a short? count.
        /// </summary>
        string Header1Hash { get; set; }

        short? Header1Length { get; set; }
        
        short? Header1Count { get; set; }

        string ContentHash { get; set; }

        string ReadingTime { get; set; }

        decimal? FleschKincaidReadingEaseScore { get; set; }

        decimal? FleschKincaidGradeLevel { get; set; }

        decimal? DaleChall { get; set; }

        decimal? GunningFogScore { get; set; }

        decimal? SmogIndex { get; set; }

        /// <summary>
        /// This is short? here but int? in IContent, so copying from there needs an explicit cast,
        /// which wraps in an unchecked context for values above 32767.
        /// </summary>
        short? SentimentScore { get; set; }

        string Sentiment { get; set; }

        int? WordCount { get; set; }

        int? HeaderCount { get; set; }

        int? ParagraphCount { get; set; }

        int? SentenceCount { get; set; }

        // URI hints
        string BaseUrl { get; set; }

        string BaseUrlHint { get; set; }

        // <title> tag
        string Title { get; set; }

        string TitleHash { get; set; }
        
        short? TitleLength { get; set; }

        short? TitleCount { get; set; }

        string TitleHint { get; set; }

        bool? MetaRefreshFound { get; set; }
        
        string MetaDescription { get; set; }

        string MetaDescriptionHash { get; set; }

        short? MetaDescriptionLength { get; set; }

        short? MetaDescriptionCount { get; set; }

        string MetaDescriptionHint { get; set; }

        // page content
        bool? LoadsUnsecureResources { get; set; }

        /// <summary>
        /// Image, video and frame counts are short? here, while IContent holds its image and video
        /// counts as int?.
        /// </summary>
        short? ImagesWithAlt { get; set; }

        short? Images { get; set; }

        short? ImagesWithoutAlt { get; set; }

        short? Videos { get; set; }

        short? Iframes { get; set; }

        short? Frames { get; set; }

        short? Framesets { get; set; }

        // <link rel="canonical" />
        short? CanonicalHeaderCount { get; set; }

        /// <summary>
        /// Header and Rel members keep the canonical value from two separate sources, each with its
        /// own count.
        /// </summary>
        string CanonicalHeaderUrl { get; set; }

        short? CanonicalRelCount { get; set; }

        string CanonicalRelUrl { get; set; }

        string CanonicalHint { get; set; }

        // <link rel="prev" />
        string PreviousRel { get; set; }

        /// <summary>
        /// PreviousRelCount is int?, while every other count in the prev and next groups is short?.
        /// </summary>
        int? PreviousRelCount { get; set; }

        string PreviousHeader { get; set; }

        short? PreviousHeaderCount { get; set; }

        string PreviousHint { get; set; }

        // <link rel="next" />
        string NextRel { get; set; }

        short? NextRelCount { get; set; }

        string NextHeader { get; set; }

        short? NextHeaderCount { get; set; }

        string NextHint { get; set; }
        
        // <link rel="alternate" />
        short? AlternativeRelCount { get; set; }

        short? AlternativeHeaderCount { get; set; }

        // <meta name="robots" />
        string RobotsMeta { get; set; }

        short? RobotsMetaCount { get; set; }

        /// <summary>
        /// Robots directives are split by source: meta members and header members each keep their
        /// own text, count, and nofollow and noindex flags.
        /// </summary>
        bool? RobotsMetaNoFollow { get; set; }

        bool? RobotsMetaNoIndex { get; set; }

        string RobotsHeader { get; set; }

        short? RobotsHeaderCount { get; set; }

        bool? RobotsHeaderNoFollow { get; set; }

        bool? RobotsHeaderNoIndex { get; set; }

        string RobotsHint { get; set; }

        // Robots.txt
        bool? RobotsTxtBlocked { get; set; }

        string RobotsTxtBlockedPattern { get; set; }

        // OpenGraph
        string OpenGraphTitle { get; set; }

        string OpenGraphType { get; set; }
        
        string OpenGraphUrl { get; set; }

        string OpenGraphImage { get; set; }
        
        /// <summary>
        /// OpenGraph keeps one string each for image, locale and video, beside a short? count for
        /// each.
        /// </summary>
        short? OpenGraphImages { get; set; }

        string OpenGraphDescription { get; set; }

        string OpenGraphLocale { get; set; }

        short? OpenGraphLocaleAlternates { get; set; }

        string OpenGraphSiteName { get; set; }

        string OpenGraphVideo { get; set; }
        
        short? OpenGraphVideos { get; set; }

        // Twitter Cards
        string TwitterCard { get; set; }

        string TwitterSite { get; set; }

        string TwitterTitle { get; set; }

        string TwitterDescription { get; set; }

        string TwitterImage { get; set; }

        string TwitterUrl { get; set; }

        // Google Analytics
        string GoogleAnalyticsCode { get; set; }
        
        // Other
        string Author { get; set; }
        
        string AuthorUrl { get; set; }

    }
}
