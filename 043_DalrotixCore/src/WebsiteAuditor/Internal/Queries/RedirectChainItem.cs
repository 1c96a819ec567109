/*
 * Row shape holding a URL, its HTTP status and its redirect chain text.
 */
namespace Dalrotix.Core.WebsiteAuditor.Internal.Queries;

public class RedirectChainItem
{
    public string? Url { get; set; }

    public int HttpStatus { get; set; }

    public string? RedirectChain { get; set; }
}
