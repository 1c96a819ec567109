/*
 * Carries an optional start URL and an optional file path; either may be null.
 */
namespace Dalrotix.Core.WebsiteAuditor.UrlList.Models;

public class AddUrlListExtractorRequest
{
    public string? StartUrl { get; set; }
    public string? FilePath { get; set; }
}
