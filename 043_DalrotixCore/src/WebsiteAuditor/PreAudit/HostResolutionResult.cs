/*
 * Mutable property bag for one probed URL variant: its subdomain, protocol and HTTP status,
 * whether it is the start URL and crawlable, any redirect target with its own status and
 * crawlability, and flags for best option and cookie need.
 */
namespace Dalrotix.Core.WebsiteAuditor.PreAudit;

public sealed class HostResolutionResult
{
    public string Url { get; set; }
    public string Subdomain { get; set; }
    public string Protocol { get; set; }
    public int HttpStatus { get; set; }
    public string HttpDescription { get; set; }

    public bool IsStartUrl { get; set; }
    public bool IsCrawlable { get; set; }
    public bool LinksAnotherDomain { get; set; }
    public string LinkedDomain { get; set; }
    public string RedirectedUrl { get; set; }
    public int RedirectedHttpStatus { get; set; }
    public string RedirectedHttpDescription { get; set; }
    public bool IsRedirectedCrawlable { get; set; }
    public bool IsBestOption { get; set; }
    public bool RequiresCookies { get; set; }
}
