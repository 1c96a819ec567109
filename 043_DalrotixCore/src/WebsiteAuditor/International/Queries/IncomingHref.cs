/*
 * Url and Hreflang of one page listed among a URL's incoming hreflang sources.
 */
namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed record IncomingHref
{
    public string? Url { get; set; }

    public string? Hreflang { get; set; }
}
