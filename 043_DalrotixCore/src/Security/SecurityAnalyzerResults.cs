/*
 * Plain property bag for one page's security verdicts: the resolved Content-Security-Policy, four
 * CDN integrity counts, graded header enums and headers that reveal server software.
 */
using System.Collections.Specialized;

namespace Dalrotix.Core.Security
{
    public class SecurityAnalyzerResults
    {
        public string ContentSecurityPolicy { get; set; }
        public bool HasContentSecurityPolicy { get; set; }

        public int CdnStylesheetsWithIntegrity { get; set; }
        public int CdnStylesheetsWithoutIntegrity { get; set; }
        public int CdnScriptsWithIntegrity { get; set; }
        public int CdnScriptsWithoutIntegrity { get; set; }

        public StrictTransportSecurity StrictTransportSecurity { get; set; }
        public ReferrerPolicy ReferrerPolicy { get; set; }
        public XContentTypeOptions XContentTypeOptions { get; set; }
        public XFrameOptions XFrameOptions { get; set; }
        public XssProtection XssProtection { get; set; }

        public SubresourceIntegrityContentSecurityPolicy SubresourceIntegrityContentSecurityPolicy { get; set; }
        /// <summary>
        /// Keyed by header name; a NameValueCollection can hold several values under one name.
        /// </summary>
        public NameValueCollection LeakyHeaders { get; set; }
        public bool LeaksServerInformation { get; set; }
        public int OpenerLinks { get; set; }
    }
}
