/*
 * Audit areas used for reporting, numbered 0 to 33 in declaration order, with All as the default.
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<AuditTypeScope>))]
    public enum AuditTypeScope
    {
        All,
        Links,
        GoogleAnalytics,
        GoogleSearchConsole,
        Keywords,
        XmlSitemaps,
        Security,
        Frontend,
        FrontendChrome,
        International,
        Amp,
        JavaScript,
        Resources,
        MobileRendering,
        SiteSpeed,
        Accessibility,
        CodeCoverage,
        DuplicateContent,
        Readability,
        ReadabilityScores,
        Segments,
        Schema,
        Performance,
        PerformanceBudget,
        WebVitals,
        Crux,
        InternalChrome,
        Spelling,
        SEO,
        Social,
        UrlList,
        Crawler,
        UrlInspection,
        /// <summary>
        /// Listed last at 33; adding a member anywhere but the end would renumber every member
        /// after it.
        /// </summary>
        PerformanceInsights,
    }
}
