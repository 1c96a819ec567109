using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Maps Dalrotix URL resource kinds to stable source-derived hint URL scopes.
/// </summary>
public static class HintUrlTypeMap
{
    /// <summary>
    ///     Converts a hint URL-type list to <c>crawl</c>, <c>internal</c>, <c>external</c>, or
    ///     <c>resource</c>.
    /// </summary>
    public static string ToApi(IReadOnlyList<UrlType>? urlTypes)
    {
        // A missing or empty list counts as crawl scope.
        if (urlTypes is null || urlTypes.Count == 0)
        {
            return "crawl";
        }

        // The checks run in precedence order. Any internal or external resource makes the list
        // "resource", even if external types are also present.
        if (urlTypes.Any(t => t is UrlType.InternalResource or UrlType.ExternalResource))
        {
            return "resource";
        }

        // Hreflang and AMP targets off the site are grouped with external URLs.
        if (urlTypes.Any(t => t is UrlType.External or UrlType.ExternalHreflang or UrlType.ExternalAmp))
        {
            return "external";
        }

        return "internal";
    }
}
