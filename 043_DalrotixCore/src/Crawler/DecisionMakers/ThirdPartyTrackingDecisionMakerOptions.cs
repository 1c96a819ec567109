using Dalrotix.Configuration.Crawler;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Crawler.DecisionMakers
{
    public sealed class ThirdPartyTrackingDecisionMakerOptions
    {
        public ResourceBlockingSettings ResourceBlocking { get; set; }

        /// <summary>
        /// Leaves ResourceBlocking null. ThirdPartyTrackingDecisionMaker treats that as blocking
        /// off.
        /// </summary>
        public ThirdPartyTrackingDecisionMakerOptions()
        {
        }

        public ThirdPartyTrackingDecisionMakerOptions(IWebsiteAuditorConfiguration configuration = null)
        {
            // Uses the configured settings when present. Otherwise it builds them from the legacy
            // flag, which defaults to true when the flag or the configuration is null.
            ResourceBlockingSettings resourceBlocking = configuration?.ResourceBlocking;

            resourceBlocking ??= ResourceBlockingSettings.FromLegacySettings(configuration?.BlockThirdPartyTrackingScripts ?? true);

            ResourceBlocking = resourceBlocking;
        }
    }
}
