using System.Text.RegularExpressions;
using Dalrotix.HtmlParser.Abstractions.Dom;

namespace Dalrotix.HtmlParser.Abstractions.Text;

/// <summary>
/// Removes the data-dalrotix attributes the crawler's own scripts add to a rendered page, so
/// stored and shown HTML is the site's markup.
/// </summary>
public static partial class InternalAttributes
{
    [GeneratedRegex("""\s+data-dalrotix(?:\s*=\s*(?:"[^"]*"|'[^']*'|[^\s"'=<>`]+))?(?=[\s/>])""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InternalAttribute();

    public static ReadOnlyMemory<char> StripInternalAttributes(this ReadOnlyMemory<char> html)
    {
        if (html.Span.IndexOf("data-dalrotix", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return html;
        }

        return InternalAttribute().Replace(html.ToString(), string.Empty).AsMemory();
    }

    /// <summary>
    /// Strips the attributes, then hands the result to <paramref name="transform" /> (e.g. compression).
    /// </summary>
    public static string StripInternalAttributes(this ReadOnlyMemory<char> html, Func<ReadOnlyMemory<char>, string> transform)
        => transform(html.StripInternalAttributes());

    public static ReadOnlyMemory<char> StripInternalAttributes(this ISourceText source)
        => source == null ? ReadOnlyMemory<char>.Empty : source.Memory.StripInternalAttributes();

    public static string StripInternalAttributesAsString(this ISourceText source)
        => source?.Memory.StripInternalAttributes().ToString();
}
