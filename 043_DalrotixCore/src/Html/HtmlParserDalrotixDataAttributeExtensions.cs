/*
 * Both extension methods read the same data-dalrotix attribute and compare it, ignoring case, with
 * one fixed value each: exclude or do-not-crawl. A missing or empty attribute gives false, and a
 * value such as EXCLUDE still counts as a match.
 */
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.Core.Html;

/// <summary>
/// Reads the data-dalrotix attribute that pages use to mark elements for the crawler.
/// </summary>
public static class HtmlParserDalrotixDataAttributeExtensions
{
    public static bool ShouldExclude(this IElement element)
    {
        string attribute = element.GetAttribute("data-dalrotix");
        if (!string.IsNullOrEmpty(attribute))
        {
            return attribute.Equals("exclude", System.StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    public static bool ShouldNotCrawl(this IElement element)
    {
        string attribute = element.GetAttribute("data-dalrotix");
        if (!string.IsNullOrEmpty(attribute))
        {
            return attribute.Equals("do-not-crawl", System.StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }
}
