/*
 * Turns scraped OpenGraph and TwitterCardTags values into true or false audit findings for one
 * page. Presence checks read AnyContent, duplicate checks read the per-property counts, and
 * completeness treats title, description, url and image as the basic Open Graph set. The og:url
 * check resolves a relative value against the page URL and then compares it with the canonical URL
 * in a normalised form.
 */
using Dalrotix.Core.WebsiteAuditor.Social;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Social;
/// <summary>
/// Evaluates page-level Open Graph and X/Twitter Card checks.
/// </summary>
public static class SocialChecks
{
    public static bool OpenGraphTagsMissing(OpenGraph openGraph)
        => !openGraph.AnyContent;

    /// <summary>
    /// Only a page that has some Open Graph content can be incomplete, so this never overlaps with
    /// OpenGraphTagsMissing.
    /// </summary>
    public static bool OpenGraphTagsIncomplete(OpenGraph openGraph)
        => openGraph.AnyContent && !HasBasicOpenGraph(openGraph);

    /// <summary>
    /// Only the four basic properties are checked here; repeated audio, video or locale tags are
    /// not reported.
    /// </summary>
    public static bool OpenGraphTagsMultiple(OpenGraph openGraph)
        => openGraph.Titles > 1
           || openGraph.Descriptions > 1
           || openGraph.Urls > 1
           || openGraph.Images > 1;

    public static bool OpenGraphUrlNotCanonical(OpenGraph openGraph, string canonicalUrl, string pageUrl)
    {
        if (string.IsNullOrWhiteSpace(openGraph.Url) || string.IsNullOrWhiteSpace(canonicalUrl))
        {
            return false;
        }
        if (!Uri.TryCreate(canonicalUrl.Trim(), UriKind.Absolute, out var canonical))
        {
            return false;
        }

        // A relative og:url such as /about is resolved against the page URL, or against the
        // canonical URL when the page URL is not absolute. A value that cannot be resolved is
        // reported as not canonical.
        var baseUri = Uri.TryCreate(pageUrl, UriKind.Absolute, out var page) ? page : canonical;
        if (!Uri.TryCreate(baseUri, openGraph.Url.Trim(), out var content))
        {
            return true;
        }
        return !string.Equals(Normalise(content), Normalise(canonical), StringComparison.Ordinal);
    }

    public static bool OpenGraphImageRelativeUrl(OpenGraph openGraph)
        => IsNotAbsoluteHttpUrl(openGraph.Image);

    public static bool XCardsMissing(TwitterCardTags tags)
        => !tags.AnyContent;

    public static bool XCardsIncomplete(TwitterCardTags tags, OpenGraph openGraph)
    {
        if (!tags.AnyContent)
        {
            return false;
        }

        // When any of the six X tags is blank, control falls through to the fallback rule. For
        // example, a card with card type, title and description but no site still passes when the
        // basic Open Graph set is complete.
        if (HasContent(tags.Card)
            && HasContent(tags.Site)
            && HasContent(tags.Creator)
            && HasContent(tags.Title)
            && HasContent(tags.Description)
            && HasContent(tags.Image))
        {
            return false;
        }

        // Twitter falls back to Open Graph for absent card metadata. A page
        // may therefore rely on a complete Open Graph implementation rather
        // than duplicating every property in X tags.
        return !HasContent(tags.Card) || !HasBasicOpenGraph(openGraph);
    }

    public static bool XCardsMultiple(TwitterCardTags tags)
        => tags.Cards > 1
           || tags.Sites > 1
           || tags.Creators > 1
           || tags.Titles > 1
           || tags.Descriptions > 1
           || tags.Images > 1;

    public static string? XCardImage(TwitterCardTags tags)
        => tags.Image;

    public static bool XCardImageRelativeUrl(TwitterCardTags tags)
        => IsNotAbsoluteHttpUrl(XCardImage(tags));

    private static bool HasBasicOpenGraph(OpenGraph openGraph)
        => HasContent(openGraph.Title)
           && HasContent(openGraph.Description)
           && HasContent(openGraph.Url)
           && HasContent(openGraph.Image);

    private static bool HasContent(string? value)
        => !string.IsNullOrWhiteSpace(value);

    private static bool IsNotAbsoluteHttpUrl(string? value)
    {
        if (!HasContent(value))
        {
            return false;
        }
        var text = value!.Trim();
        return !text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
               && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases the scheme and host, always writes the port, and drops a trailing slash from
    /// non-root paths, so paths /a/ and /a compare equal. An https port written as 443 or left out
    /// gives the same string. The query is kept as written and the fragment is dropped.
    /// </summary>
    private static string Normalise(Uri uri)
    {
        var path = uri.AbsolutePath.Length > 1 ? uri.AbsolutePath.TrimEnd('/') : uri.AbsolutePath;
        return $"{uri.Scheme.ToLowerInvariant()}://{uri.Host.ToLowerInvariant()}:{uri.Port}{path}{uri.Query}";
    }
}
