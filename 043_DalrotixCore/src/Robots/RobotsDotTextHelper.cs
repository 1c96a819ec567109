using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Robots
{
    public static class RobotsDotTextHelper
    {
        /// <summary>
        /// robots.txt is not checked for the home page of a staging-site crawl, nor when the
        /// configured rule is to ignore it.
        /// </summary>
        public static bool ShouldCheckRobotsTxt(IWebsiteAuditorConfiguration configuration, UriSource uriSource)
            => !(uriSource == UriSource.Root && configuration.IsStagingSite)
                && configuration.RobotsTxtRule != RobotsTxtRule.Ignore;

        /// <summary>Disallowed URIs are saved when configured, or when the robots.txt rule is
        /// IgnoreAndReport - except for the home page of a staging-site crawl.</summary>
        public static bool ShouldSaveDisallowedUris(IWebsiteAuditorConfiguration configuration, UriSource uriSource)
            => configuration.SaveDisallowedUrls
               || (!(uriSource == UriSource.Root && configuration.IsStagingSite)
                   && configuration.RobotsTxtRule == RobotsTxtRule.IgnoreAndReport);
    }
}
