/*
 * Request body posted to the inspect endpoint. Null properties are omitted when serialized.
 */
namespace Dalrotix.Core.Google.UrlInspect;

public sealed class UrlInspectionRequest
{
    public string? InspectionUrl { get; set; }
    public string? SiteUrl { get; set; }
    public string? LanguageCode { get; set; }
}
