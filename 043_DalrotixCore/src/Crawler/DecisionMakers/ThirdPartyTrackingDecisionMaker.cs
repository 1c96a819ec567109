/*
 * Decides whether a third-party resource URL should be blocked, using resource-blocking settings.
 * Category domains and sanitised custom blocked domains are merged into one blocked set, and
 * custom allowed domains go into a separate set; both are filled once by the constructor.
 * IsBlocked checks the allowed rules before the blocked rules, first on the exact host and then on
 * its root domain. It records each host's outcome in _allowed or _blocked so later lookups for the
 * same host need one set check. Those two record sets are plain HashSets and grow as IsBlocked is
 * called.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog;

namespace Dalrotix.Core.Crawler.DecisionMakers
{
    public class ThirdPartyTrackingDecisionMaker
    {
        internal const string HostMissingTemplate = "Error host is null or empty when checking third party URL {Url}";
        internal const string HostInvalidTemplate = "Error host {Host} invalid when checking third party URL";
        internal const string CheckFailedTemplate = "Error checking third party tracking URL {Url}";

        public ThirdPartyTrackingDecisionMakerOptions Options { get; private set; }
        
        /// <summary>
        /// False when settings are missing, or when no category is enabled and no custom blocked
        /// domains are given. In that case IsBlocked returns false without any lookup.
        /// </summary>
        public bool IsBlocking { get; private set; }

        private readonly ILogger _logger;
        private readonly RepeatedEventLog _repeatedEvents;

        /// <summary>
        /// Holds category domains and custom blocked domains together, so both kinds are matched
        /// the same way.
        /// </summary>
        private readonly HashSet<string> _categoryBlockedDomains = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _customAllowedDomains = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Remembers outcomes per full host. Entries are added only, never removed.
        /// </summary>
        private readonly HashSet<string> _blocked = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _allowed = new(StringComparer.OrdinalIgnoreCase);

        public ThirdPartyTrackingDecisionMaker(ILogger logger, ThirdPartyTrackingDecisionMakerOptions options, RepeatedEventLog repeatedEvents = null)
        {
            _logger = logger.ForContext(GetType());
            _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
            Options = options;

            Init();
        }

        public ThirdPartyTrackingDecisionMaker(ILogger logger, IWebsiteAuditorConfiguration configuration, RepeatedEventLog repeatedEvents = null)
            : this(logger, new ThirdPartyTrackingDecisionMakerOptions(configuration), repeatedEvents)
        {
        }

        /// <summary>
        /// Trace: if "tracker.com" is both category-blocked and custom-allowed, a request for
        /// "cdn.tracker.com" is allowed through its root domain and recorded in _allowed. Later
        /// calls for that host return false at the first set check.
        /// </summary>
        public bool IsBlocked(Uri thirdPartyUri)
        {
            if (thirdPartyUri == null)
            {
                return false;
            }

            try
            {
                if (!IsBlocking)
                {
                    return false;
                }

                if (thirdPartyUri.Host.IsNullOrEmpty())
                {
                    if (_repeatedEvents.ShouldLog(_logger, HostMissingTemplate))
                    {
                        _logger.Debug(HostMissingTemplate, thirdPartyUri);
                    }

                    return false;
                }

                // Dotless hosts such as "localhost" are never blocked.
                if (!thirdPartyUri.Host.Contains('.'))
                {
                    if (_repeatedEvents.ShouldLog(_logger, HostInvalidTemplate))
                    {
                        _logger.Debug(HostInvalidTemplate, thirdPartyUri.Host);
                    }
                    return false;
                }

                string host = thirdPartyUri.Host;
                if (_allowed.Contains(host))
                {
                    return false;
                }

                if (_blocked.Contains(host))
                {
                    return true;
                }

                // If domain is explicitly allowed, return false
                if (IsHostAllowed(host, thirdPartyUri))
                {
                    return false;
                }

                // Check if the actual host (ie cdn.domain.com) is still blocked
                if (IsHostBlocked(host, host))
                {
                    return true;
                }

                // Get the root url (ie domain.com) and check this for a match instead
                string rootUrl = thirdPartyUri.ToRootUrl();

                // Check rootUrl block
                if (IsHostBlocked(rootUrl, host))
                {
                    return true;
                }

                // Neither blocked or allowed - let's add it to our 'allowed' collection to avoid future block checks
                _allowed.Add(host);

                return false;
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(_logger, CheckFailedTemplate, ex))
                {
                    _logger.Warning(ex, CheckFailedTemplate, thirdPartyUri.AbsoluteUri);
                }
            }

            return false;
        }

        /// <summary>
        /// The outcome is recorded under the full host even when the match was on the root domain,
        /// so later lookups for the subdomain hit _blocked directly.
        /// </summary>
        private bool IsHostBlocked(string hostToCheck, string host)
        {
            if (_categoryBlockedDomains.Contains(hostToCheck))
            {
                _blocked.Add(host);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Exact-host allows are checked before root-domain allows. Either match records the full
        /// host in _allowed.
        /// </summary>
        private bool IsHostAllowed(string host, Uri uri)
        {
            if (_customAllowedDomains.Count == 0)
            {
                return false;
            }

            if (_customAllowedDomains.Contains(host))
            {
                _allowed.Add(host);
                return true;
            }

            string hostRootUrl = uri.ToRootUrl();

            if (_customAllowedDomains.Contains(hostRootUrl))
            {
                _allowed.Add(host);
                return true;
            }

            return false;
        }
       
        private void Init()
        {
            // Load category, custom blocked and custom allowed domains
            LoadCategoryDomains();
        }
        
        private void LoadCategoryDomains()
        {
            // With no settings, blocking stays off and no domain sets are filled.
            if (Options.ResourceBlocking == null)
            {
                IsBlocking = false;
                return;
            }

            Dalrotix.Configuration.Crawler.ResourceBlockingCategory enabledCategories = Options.ResourceBlocking.EnabledCategories;
            // A zero enum value means no category flag is set.
            bool hasCatBlocking = enabledCategories != 0;
            bool hasCustomBlocking = Options.ResourceBlocking.CustomBlockedDomains.Length > 0;

            IsBlocking = hasCatBlocking || hasCustomBlocking;

            if (hasCatBlocking)
            {
                IReadOnlyCollection<string> categoryDomains = Dalrotix.Configuration.Crawler.ResourceBlockingCategoryRegistry.GetBlockedDomains(enabledCategories);
                foreach (string domain in categoryDomains)
                {
                    _categoryBlockedDomains.Add(domain);
                }
            }

            foreach (string customBlocked in Dalrotix.Configuration.Crawler.ResourceBlockingInputSanitizer.SanitizeDomains(Options.ResourceBlocking.CustomBlockedDomains))
            {
                _categoryBlockedDomains.Add(customBlocked);
            }

            foreach (string customAllowed in Dalrotix.Configuration.Crawler.ResourceBlockingInputSanitizer.SanitizeDomains(Options.ResourceBlocking.CustomAllowedDomains))
            {
                _customAllowedDomains.Add(customAllowed);
            }
        }
    }
}
