/*
 * Returns a cloud instance's configuration: its identifiers, network names, per-crawl and thread
 * limits, time zone and export option.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Configuration.Responses;

public sealed class GetConfigurationResponse
{
   public string? CloudLicenseUuid { get; set; }
   public string? IpAddress { get; set; }
   public string? SubdomainName { get; set; }
   public string? DomainName { get; set; }
   public int SubscriptionLicenseId { get; set; }
   public int UserId { get; set; }
   public int ServerId { get; set; }
   public int MaximumUrlsPerCrawl { get; set; }
   public int MaximumUsers { get; set; }
   public int MaximumHtmlThreads { get; set; }
   public int MaximumChromeThreads { get; set; }
   /// <summary>
   /// Computed from ConcurrentCrawlLimit and cannot be set. For example, a limit of 1 gives false
   /// and a limit of 3 gives true. JSON output includes it, but input never sets it.
   /// </summary>
   public bool ConcurrentCrawling => ConcurrentCrawlLimit > 1;
   public int ConcurrentCrawlLimit { get; set; }
   public string? TimeZone { get; set; }
   public bool? S3AuditExports { get; set; }
}
