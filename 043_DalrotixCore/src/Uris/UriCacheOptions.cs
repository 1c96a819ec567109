/*
 * Configuration for a UriCache: the root and domain of the crawl, the subdomain decision maker,
 * the cap on cached entries, fragment and staging-canonical handling, and an optional URL
 * rewriter. IsLocalHostName works out from RootUri and DomainTld whether the target is treated as
 * a local host.
 */
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Common.Logging;

namespace Dalrotix.Core.Uris
{
    public sealed record UriCacheOptions
    {
        private const int MaximumEntries = 100000;

        public Uri RootUri { get; set; }

        public string DomainUrl { get; set; }

        public string DomainTld { get; set; }

        public SubdomainDecisionMaker SubdomainDecisionMaker { get; set; }

        /// <summary>
        /// UriCache sets its cache-full flag once this many entries have been added, and sizes its
        /// dictionaries from the smaller of this value and 100000.
        /// </summary>
        public int MaximumCachedUriEntries { get; set; } = MaximumEntries;

        public RepeatedEventLog RepeatedEvents { get; set; } = RepeatedEventLog.None;

        public bool IncludeFragment { get; set; }

        public bool IsStagingSite { get; set; }

        public bool RewriteStagingCanonicalUrls { get; set; }

        public UrlRewriter UrlRewriter { get; set; }

        private bool? _isLocalHost;

        public bool IsLocalHostName
        {
            get
            {
                // Only a true result is stored. A non-local root leaves the field null, so the
                // checks run again on each read.
                if (this._isLocalHost is null)
                {
                    if (this.RootUri.IsLoopback)
                    {
                        this._isLocalHost = true;
                    }
                    else
                    {
                        // A dot-less host counts as local only when no TLD is configured.
                        if (!this.RootUri.Host.Contains('.') && string.IsNullOrEmpty(this.DomainTld))
                        {
                            //Localhost working without a TLD
                            this._isLocalHost = true;
                        }
                    }
                }

                return this._isLocalHost.GetValueOrDefault();
            }
        }

        internal static UriCacheOptions Testing()
        {
            return new UriCacheOptions
            {
                RootUri = new Uri("https://www.example.com"),
                DomainUrl = "https://www.example.com",
                DomainTld = ".com",
                IncludeFragment = true,
                SubdomainDecisionMaker = null,
            };
        }
    }
}
