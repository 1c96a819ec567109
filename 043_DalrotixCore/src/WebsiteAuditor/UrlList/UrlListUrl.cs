/*
 * Row shape for UrlListUrl; Url binds to @Url on insert.
 */
namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public sealed class UrlListUrl
{
    public int Id { get; set; } // Internal ID.

    public string Url { get; set; } // URL.
}
