/*
 * Read-write settings for link parsing. Most are on/off switches for how URLs are cleaned, which
 * robots, canonical, alternate and pagination links are followed, and which resource kinds are
 * analysed; two integer limits complete the set. IWebsiteAuditorConfiguration inherits all of
 * them, so any member added here must be implemented by every class that implements that
 * interface.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public interface IHyperLinkParserConfiguration
    {
        bool TryFixingHtml { get; set; }
        bool RemoveAllParameters { get; set; }
        bool LowerCaseUris { get; set; }
        /// <summary>
        /// A single string, unlike the bool RemoveAllParameters beside it; the interface sets no
        /// format for its contents.
        /// </summary>
        string ParametersToRemove { get; set; }
        bool IsStagingSite { get; set; }
        bool RespectRobotsDirectives { get; set; }
        bool ResourceAnalysis { get; set; }
        bool KeepJavaScriptQueryStringParams { get; set; }
        bool KeepStyleSheetQueryStringParams { get; set; }
        bool CheckingUrlData { get; set; }
        bool CrawlAmpUrls { get; set; }
        bool InternationalAnalysis { get; set; }
        bool DontCrawlAlternateUrls { get; set; }
        bool DontCrawlCanonicalUrls { get; set; }
        bool DontCrawlPaginationUrls { get; set; }
        bool IgnoreNoindex { get; set; }
        bool RewriteStagingCanonicalUrls { get; set; }
        bool FollowInternalNofollowLinks { get; set; }
        bool FollowExternalNofollowLinks { get; set; }
        bool CrawlDisallowedUrls { get; set; }
        bool CrawlNoindexedUrls { get; set; }
        bool DoImageAnalysis { get; set; }
        bool DoCssAnalysis { get; set; }
        bool DoJavaScriptAnalysis { get; set; }
        bool DoPluginsAnalysis { get; set; }
        bool DoVideoAnalysis { get; set; }
        bool DoIframeAnalysis { get; set; }
        bool DoAudioAnalysis { get; set; }
        bool DoFontAnalysis { get; set; }
        int GoogleAnalyticsUrlLimit { get; set; }
        int GoogleSearchConsoleUrlLimit { get; set; }
    }
}
