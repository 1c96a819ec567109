/*
 * Plain settable record pairing a language code and a language name with a URL pattern.
 */
#nullable disable
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public sealed class AcceptLanguage
{
    public string Code { get; set; }
    public string Language { get; set; }
    public string UrlPattern { get; set; }
}
