/*
 * Lists audit areas with explicit values from 0 to 29, so the numbers stay fixed if members are
 * reordered.
 */
namespace Dalrotix.Core.Reports
{
    public enum AuditTypeScope
    {
        /// <summary>
        /// All is 0, which is also default(AuditTypeScope), so an unset field reads as All.
        /// </summary>
        All = 0,
        Links = 1,
        GoogleAnalytics = 2,
        GoogleSearchConsole = 3,
        Keywords = 4,
        XmlSitemaps = 5,
        Security = 6,
        Frontend = 7,
        FrontendChrome = 8,
        International = 9,
        Amp = 10,
        JavaScript = 11,
        Resources = 12,
        MobileRendering = 13,
        SiteSpeed = 14,
        Accessibility = 15,
        CodeCoverage = 16,
        DuplicateContent = 17,
        Readability = 18,
        Segments = 19,
        Schema = 20,
        Performance = 21,
        PerformanceBudget = 22,
        WebVitals = 23,
        Crux = 24,
        InternalChrome = 25,
        SEO = 26,
        Social = 27,
        UrlList = 28,
        Crawler = 29
    }
}
