using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.HtmlParser.QueryExtensions;

/// <summary>
/// Reads the head of a parsed page: title, meta tags and the elements that do not belong there.
/// Meta names and http-equiv values are compared without regard to letter case, as browsers and
/// search engines do.
/// </summary>
public static class HeadExtensions
{
    private static readonly HashSet<string> ValidHeadElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "title", "style", "meta", "link", "noscript", "script", "template", "base"
    };

    public static IElement Head(this IQueryableHtmlDocument document) => document?.Document?.Head;

    /// <summary>
    /// The document title as a browser shows it: the first title element's text with white space
    /// collapsed and trimmed; null when there is no title element.
    /// </summary>
    public static string Title(this IQueryableHtmlDocument document) => document?.Document?.Title;

    /// <summary>
    /// The given attribute of the first meta element with that name, e.g. Meta("description", "content").
    /// </summary>
    public static string Meta(this IQueryableHtmlDocument document, string name, string attribute)
        => document.MetaByName(name)?.GetAttribute(attribute);

    public static IElement MetaByName(this IQueryableHtmlDocument document, string name)
        => document.NamedRobotsMeta(name).FirstOrDefault();

    public static IElement MetaByHttpEquiv(this IQueryableHtmlDocument document, string httpEquiv)
        => MetaWith(document, "http-equiv", httpEquiv).FirstOrDefault();

    /// <summary>
    /// Every meta element whose name is the given one (e.g. "robots" or a crawler's name), in
    /// document order.
    /// </summary>
    public static List<IElement> NamedRobotsMeta(this IQueryableHtmlDocument document, string name)
        => MetaWith(document, "name", name).ToList();

    /// <summary>
    /// The target of a meta refresh ("5; url=/next"), without quotes; null when there is no
    /// refresh or it names no URL.
    /// </summary>
    public static string MetaRefreshUrl(this IQueryableHtmlDocument document)
    {
        var content = document.MetaByHttpEquiv("refresh")?.GetAttribute("content");
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var separator = content.IndexOfAny([';', ',']);
        if (separator < 0)
        {
            return null;
        }

        var rest = content.AsSpan(separator + 1).Trim();
        if (rest.StartsWith("url", StringComparison.OrdinalIgnoreCase))
        {
            var afterName = rest[3..].TrimStart();
            if (afterName.StartsWith("="))
            {
                rest = afterName[1..].Trim();
            }
        }

        rest = rest.Trim(['\'', '"', ' ']);
        return rest.IsEmpty ? null : rest.ToString();
    }

    /// <summary>
    /// The language of the page: the html element's lang attribute, else a content-language meta.
    /// </summary>
    public static string DocumentLanguage(this IQueryableHtmlDocument document)
    {
        if (document == null)
        {
            return null;
        }

        var lang = document.Lang;
        if (!string.IsNullOrEmpty(lang))
        {
            return lang;
        }

        var content = document.MetaByHttpEquiv("content-language")?.GetAttribute("content")?.Trim();
        return string.IsNullOrEmpty(content) ? null : content;
    }

    /// <summary>
    /// True for an AMP page: the html element carries the amp or ⚡ attribute.
    /// </summary>
    public static bool IsAmp(this IQueryableHtmlDocument document)
    {
        var html = document?.Document?.DocumentElement;
        return html != null && (html.HasAttribute("amp") || html.HasAttribute("⚡"));
    }

    /// <summary>
    /// Child elements of the head that HTML does not allow there.
    /// </summary>
    public static List<IElement> InvalidHeadElements(this IElement head)
    {
        var invalid = new List<IElement>();
        if (head == null)
        {
            return invalid;
        }

        foreach (var child in head.Children)
        {
            if (!ValidHeadElements.Contains(child.LocalName))
            {
                invalid.Add(child);
            }
        }

        return invalid;
    }

    private static IEnumerable<IElement> MetaWith(IQueryableHtmlDocument document, string attribute, string value)
    {
        if (document?.Document == null || string.IsNullOrEmpty(value))
        {
            return [];
        }

        return document.QuerySelectorAll("meta[" + attribute + "]")
            .Where(m => string.Equals(m.GetAttribute(attribute)?.Trim(), value, StringComparison.OrdinalIgnoreCase));
    }
}
