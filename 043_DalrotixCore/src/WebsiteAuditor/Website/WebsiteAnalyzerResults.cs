/*
 * Data holders for the analyzer's output. WebsiteAnalyzerResults is a single mutable object that
 * the analyzer's concurrent checks fill in place and hand to its callbacks; nothing here
 * synchronizes access. Every list property starts as an empty list except ResolvingUrls, which
 * stays null until the host check assigns it. WebsiteAnalyzerNotFoundResult records one not-found
 * probe: the URL requested and the status code received.
 */
using System.Collections.Generic;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Website
{
    public class WebsiteAnalyzerResults
    {
        public WebsiteAnalyzerResults()
        {
            Sitemaps = new List<string>();
            NotFoundResults = new List<WebsiteAnalyzerNotFoundResult>();
        }

        public long QueueId { get; set; }
        /// <summary>
        /// Set only after all three checks have ended.
        /// </summary>
        public bool Complete { get; set; }
        public string Error { get; set; }
        public string ServerIpAddress { get; set; }
        public string Server { get; set; }
        public string WebFramework { get; set; }

        /// <summary>
        /// Raw robots.txt text; stays null when the file is missing or unusable.
        /// </summary>
        public string RobotsTxt { get; set; }

        /// <summary>
        /// whether asking for something that doesn't exist results in a 404 status code
        /// </summary>
        public bool NotFoundReturns404 { get; set; }
        /// <summary>
        /// Only set while handling a 404 response, so it stays false whenever NotFoundReturns404 is
        /// false.
        /// </summary>
        public bool NotFoundReturnsCustom404 { get; set; }

        public bool HttpsResolves { get; set; }

        public bool HttpResolves { get; set; }
        /// <summary>
        /// At most one of the two redirect flags is set, and only when every host form ends on one
        /// URL.
        /// </summary>
        public bool HttpsRedirectsToHttp { get; set; }

        public bool HttpRedirectsToHttps { get; set; }

        public WwwResolution WwwResolution { get; set; }

        public List<string> Sitemaps { get; set; }

        /// <summary>
        /// True when the start URL is disallowed for the wildcard "*" group.
        /// </summary>
        public bool AllBotsDisallowed { get; set; }
        public bool GoogleBotDisallowed { get; set; }
        public bool BingBotDisallowed { get; set; }
        public bool YahooBotDisallowed { get; set; }
        public bool DuckDuckGoBotDisallowed { get; set; }
        public bool BaiduBotDisallowed { get; set; }
        public bool YandexBotDisallowed { get; set; }

        /// <summary>
        /// Set by the first disallowed same-host resource of each kind.
        /// </summary>
        public bool StyleSheetsDisallowed { get; set; }
        public bool JavaScriptDisallowed { get; set; }

        /// <summary>
        /// Set from the first bytes of the robots.txt response.
        /// </summary>
        public bool RobotsTxtUtfBomFound { get; set; }
        /// <summary>
        /// False also when the Content-Type carries text/plain with parameters.
        /// </summary>
        public bool IsRobotsTxtNotPlainText { get; set; }

        public int MozDomainAuthority { get; set; }
        public int MozPageAuthority { get; set; }
        public decimal MozRank { get; set; }
        public decimal MozTrust { get; set; }
        public long MozLinks { get; set; }
        public string MajesticAccessToken { get; set; }
        public decimal MajesticTrustFlow { get; set; }
        public decimal MajesticCitationFlow { get; set; }
        public long MajesticLinks { get; set; }

        public int MozSpamScore { get; set; }

        public int SemRushRank { get; set; }
        public int SemRushKeywords { get; set; }
        public int SemRushTraffic { get; set; }
        public string SerializedSemRushData { get; set; }

        public string ServerCountry { get; set; }
        public string ServerCountryCode { get; set; }
        public string ServerCity { get; set; }
        public decimal ServerLat { get; set; }
        public decimal ServerLon { get; set; }
        public string ServerIsp { get; set; }
        public int TotalHostedDomains { get; set; }
        public string HostedDomains { get; set; }

        public string SerializedMajesticTopPages { get; set; }

        /// <summary>
        /// One entry per probe attempted, in probe order; it is shorter than the probe list when a
        /// request fails.
        /// </summary>
        public List<WebsiteAnalyzerNotFoundResult> NotFoundResults { get; set; }
        public List<HostResolutionResult> ResolvingUrls { get; set; }

        /// <summary>
        /// Each of these example lists holds at most five URLs.
        /// </summary>
        public List<string> DisallowedJavaScriptExamples { get; set; } = new List<string>();
        public List<string> DisallowedStyleSheetExamples { get; set; } = new List<string>();
    }

    public class WebsiteAnalyzerNotFoundResult
    {
        public string Url { get; set; }
        public int HttpStatus { get; set; }
        public bool NotFoundReturnsCustom404 { get; set; }
    }
}
