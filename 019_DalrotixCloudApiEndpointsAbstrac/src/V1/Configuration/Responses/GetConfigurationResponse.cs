/*
 * Carries a cloud license's configuration back to the client: its UUID, IP address, subdomain and
 * domain names, the related ids, and the crawl and user limits. TimeZone may be null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Configuration.Responses;

public sealed class GetConfigurationResponse
{
    public required string CloudLicenseUuid { get; set; }

    public required string IpAddress { get; set; }

    public required string SubdomainName { get; set; }

    public required string DomainName { get; set; }
    
    public int SubscriptionLicenseId { get; set; }

    public int UserId { get; set; }

    public int ServerId { get; set; }

    public int MaximumUrlsPerCrawl { get; set; }

    public int MaximumUsers { get; set; }

    public int MaximumHtmlThreads { get; set; }

    public int MaximumChromeThreads { get; set; }

    /// <summary>
    /// Derived, not stored: a limit of 2 gives true, while a limit of 1, 0 or less gives false.
    /// </summary>
    public bool ConcurrentCrawling => ConcurrentCrawlLimit > 1;
    
    public int ConcurrentCrawlLimit { get; set; }

    [AllowNull]
    public string TimeZone { get; set; }
}
