using Dalrotix.Core.Lighthouse.Capture;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>LCP element-type normalization: image / text / video / other. A non-URL text tag with no image binding
/// is a <c>text</c> candidate; the caption is the entry's <c>snippet</c>, else <c>tag#id</c>.</summary>
internal static class LcpElement
{
    // Text-bearing tags; <img> is not listed since the image case is handled by the entry's image flag.
    internal static readonly HashSet<string> TextTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "h1", "h2", "h3", "h4", "h5", "h6", "span", "div", "a", "li", "td", "th", "blockquote", "pre", "label", "button"
    };

    internal static string ElementType(LcpEntryRecord lcp)
    {
        // The image flag is checked first, so an image entry is never classed by its tag.
        if (lcp.IsImage)
        {
            return "image";
        }
        var tag = lcp.ElementTag;
        if (!string.IsNullOrEmpty(tag))
        {
            // A text tag carrying a URL, such as a div with a background image, falls through to
            // "other".
            if (TextTags.Contains(tag) && string.IsNullOrEmpty(lcp.Url))
            {
                return "text";
            }
            if (string.Equals(tag, "video", StringComparison.OrdinalIgnoreCase))
            {
                return "video";
            }
        }
        return "other";
    }

    internal static string ElementName(LcpEntryRecord lcp)
    {
        if (!string.IsNullOrEmpty(lcp.Snippet))
        {
            return lcp.Snippet;
        }
        // Null when there is no tag; the id is appended only when present, giving e.g. "h1#title".
        return string.IsNullOrEmpty(lcp.ElementTag) ? null : string.IsNullOrEmpty(lcp.ElementId) ? lcp.ElementTag : lcp.ElementTag + "#" + lcp.ElementId;
    }
}
