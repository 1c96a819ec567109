/*
 * Contract that returns crawler limits for a given license type.
 */
using Dalrotix.License.Abstractions;

namespace Dalrotix.WebsiteAuditor.Abstractions.Crawler;

public interface ICrawlerLimitsClient
{
    CrawlerConfiguration GetLimits(LicenseType licenseType);
}
