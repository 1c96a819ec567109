/*
 * Turns a nullable UrlType into a display label: null gives Unknown, each of the five listed types
 * gets its own label, and any other value gives Internal.
 */
namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed class UrlTypeString
{
    public static string ToString(UrlType? type)
    {
        // Labels come from string.Intern, so repeated calls return the same string instance.
        return type switch
        {
            UrlType.ExternalHreflang => string.Intern("External Hreflang"),
            UrlType.External => string.Intern("External"),
            UrlType.ExternalAmp => string.Intern("External AMP"),
            UrlType.InternalResource => string.Intern("Internal Resource"),
            UrlType.ExternalResource => string.Intern("External Resource"),
            null => "Unknown",
            _ => string.Intern("Internal")
        };
    }
}
