/*
 * Decides whether a request to a third-party host should be blocked during an audit. A
 * process-wide set of tracking domains is loaded once from two embedded text resources. When the
 * configuration enables the platform blocking category, a per-instance set of hard-coded platform
 * domains is also used. Disallow checks a host against per-instance allow/block caches, then by
 * exact host, then by its registrable root derived with TldLookup, and caches the outcome. Both
 * enabling flags are fixed at construction, which keeps cached outcomes consistent for the life of
 * an instance.
 */
using System;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Blocking
{
    internal class ThirdPartyTrackingDecisionMaker
    {
        readonly TldLookup _tldLookUp;

        private bool _blockAdsAndTrackingScripts;
        private bool _blockHubspot;
        private bool _blockPlatformDomains;

        /// <summary>
        /// Shared by all instances and filled only from the static constructor.
        /// </summary>
        private static readonly HashSet<string> BlockedDomains;

        static ThirdPartyTrackingDecisionMaker()
        {
            BlockedDomains = new HashSet<string>();

            AddDomains("Dalrotix.Core.Blocking.trackingdomains.txt".EmbeddedResourceToString());
            AddDomains("Dalrotix.Core.Blocking.trackingdomains_custom.txt".EmbeddedResourceToString());
        }

        private static void AddDomains(string content)
        {
            // Splitting on both CR and LF with RemoveEmptyEntries handles either line ending.
            // Whitespace-only lines and lines starting with '#' are skipped. Other lines are
            // stored exactly as written, without trimming or lower-casing.
            foreach (var line in content.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                                        .Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith("#")).ToArray())
            {
                if (!BlockedDomains.Contains(line))
                {
                    BlockedDomains.Add(line);
                }
            }
        }

        /// <summary>
        /// ToList returns a new list, so callers can change it without touching the shared set.
        /// </summary>
        public static List<string> AllBlockedDomains()
        {
            return BlockedDomains.ToList();
        }

        private readonly HashSet<string> _blockedPlatformDomains = new HashSet<string>();

        /// <summary>
        /// Per-instance caches of lowercase hosts already decided by Disallow, so repeat requests
        /// to a host skip the lookup work.
        /// </summary>
        private readonly HashSet<string> _blocked = new HashSet<string>();
        private readonly HashSet<string> _allowed = new HashSet<string>();

        public ThirdPartyTrackingDecisionMaker(TldLookup tldLookUp, IWebsiteAuditorConfiguration configuration)
        {
            _tldLookUp = tldLookUp;
            InitBlocking(configuration);
        }

        public ThirdPartyTrackingDecisionMaker(IWebsiteAuditorConfiguration configuration)
        {
            _tldLookUp = new TldLookup();
            InitBlocking(configuration);
        }

        private void InitBlocking(IWebsiteAuditorConfiguration configuration)
        {
            _blockAdsAndTrackingScripts = configuration.BlockThirdPartyTrackingScripts;
            // A null ResourceBlocking yields null == true, which is false, so the platform set
            // stays empty.
            _blockHubspot = configuration.ResourceBlocking?.EnabledCategories.HasFlag(Dalrotix.Configuration.Crawler.ResourceBlockingCategory.Hubspot) == true;

            if(_blockHubspot)
            {
                _blockPlatformDomains = true;
                AddHubpotDomains();
            }
        }

        public bool Disallow(Uri thirdPartyUri)
        {
            if (!_blockAdsAndTrackingScripts && !_blockPlatformDomains)
            {
                return false;
            }

            // Empty hosts and single-label hosts such as "localhost" are never blocked and never
            // cached.
            if (thirdPartyUri.Host.IsNullOrEmpty() || thirdPartyUri.Host.IndexOf('.') == -1)
            {
                return false;
            }

            var host = thirdPartyUri.Host.ToLower();

            if (_allowed.Contains(host))
            {
                return false;
            }

            if (_blocked.Contains(host))
            {
                return true;
            }

            // Exact-host matches come first, so a list entry naming a subdomain matches only that
            // exact host.
            if (_blockAdsAndTrackingScripts && BlockedDomains.Contains(host))
            {
                _blocked.Add(host);
                return true;
            }

            if (_blockPlatformDomains && _blockedPlatformDomains.Contains(host))
            {
                _blocked.Add(host);
                return true;
            }

            if (_tldLookUp != null)
            {
                var tld = _tldLookUp.Lookup(thirdPartyUri);

                // With no suffix no root can be built. Returning here skips the allow cache, so
                // such hosts are re-evaluated on every call.
                if (tld.IsNullOrEmpty()) return false;

                // The suffix is cut from the end when it is there; otherwise every occurrence of
                // it is removed. For host "img.tracker.net" and suffix ".net", withoutTld is
                // "img.tracker".
                var withoutTld = host.EndsWith(tld, StringComparison.Ordinal) ? host.Substring(0, host.Length - tld.Length) : host.Replace(tld, string.Empty);
                // The last remaining label plus the suffix gives the root, "tracker" + ".net" =
                // "tracker.net", so any subdomain of a listed root is blocked.
                var root = withoutTld.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() + tld;

                if (_blockAdsAndTrackingScripts && BlockedDomains.Contains(root))
                {
                    _blocked.Add(host);
                    return true;
                }

                if (_blockPlatformDomains && _blockedPlatformDomains.Contains(root))
                {
                    _blocked.Add(host);
                    return true;
                }
            }

            // Only hosts that passed every enabled check reach the allow cache.
            _allowed.Add(host);
            return false;
        }

        private void AddHubpotDomains()
        {
            _blockedPlatformDomains.Add("hs-analytics.net");
            _blockedPlatformDomains.Add("hs-scripts.com");
            _blockedPlatformDomains.Add("hubspot.com");
            _blockedPlatformDomains.Add("hscta.net");
            _blockedPlatformDomains.Add("hsforms.net");
            _blockedPlatformDomains.Add("hubspot.net");
            _blockedPlatformDomains.Add("hscollectedforms.net");
            _blockedPlatformDomains.Add("hsleadflows.net");
        }
    }
}
