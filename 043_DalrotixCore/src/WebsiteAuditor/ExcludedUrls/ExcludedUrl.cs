/*
 * Row shape for an excluded URL, holding an Id and the URL text.
 */
namespace Dalrotix.Core.WebsiteAuditor.ExcludedUrls;

public class ExcludedUrl
{
    public long Id { get; set; }

    public string Url { get; set; }
}
