/*
 * Wraps one 64-bit URL hash; NextDepth builds one for a parent hash.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed class UrlHashEntity
{
    public long UrlHash { get; set; }
}
