/*
 * Maps a license type to the crawler limits held in a CrawlerConfiguration.
 */
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;

namespace Dalrotix.WebsiteAuditor.Abstractions.Crawler
{
    public interface ICrawlerLimitsClient
    {
        CrawlerConfiguration GetLimits(LicenseType licenseType);
    }
}
