/*
 * Mutable holder of string, int and bool values for Open Graph data with no behaviour of its own.
 * String properties start as null and the int and bool ones at their defaults until something sets
 * them.
 */
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Contracts;

namespace Dalrotix.Core.WebsiteAuditor.Social;

public class OpenGraph
{
    public string Title { get; set; }
    public string Type { get; set; }
    public string Url { get; set; }
    public string Image { get; set; }
    public int Images { get; set; }
    public int Titles { get; set; }
    public int Descriptions { get; set; }
    public int Urls { get; set; }
    public bool AnyContent { get; set; }
    public string Description { get; set; }
    public string Locale { get; set; }
    public int LocaleAlternates { get; set; }
    public string SiteName { get; set; }
    public string Video { get; set; }
    public int Videos { get; set; }
    public string Audio { get; set; }
    public int Audios { get; set; }
}
