/*
 * Carries a single 64-bit Id for a request.
 */
namespace Dalrotix.Core.WebsiteAuditor.UrlList.Models;

public class UrlExtractorRequest
{
    public long Id { get; set; }
}
