using System.Net;
using System.Text.RegularExpressions;

namespace Dalrotix.MCP.Text;

/// <summary>
/// Turns the HTML that hint and insight descriptions carry into plain text for MCP clients.
/// </summary>
public static partial class McpText
{
    /// <summary>
    /// Line breaks, paragraph and list-item ends become new lines, every other tag is dropped,
    /// entities are decoded and runs of spaces collapse to one.
    /// </summary>
    public static string Plain(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        var text = BlockBreak().Replace(html, "\n");
        text = Tag().Replace(text, string.Empty);
        text = WebUtility.HtmlDecode(text);
        text = Spaces().Replace(text, " ");
        text = BlankLines().Replace(text, "\n");

        return text.Trim();
    }

    [GeneratedRegex(@"<br\s*/?>|</p\s*>|</li\s*>|</h[1-6]\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockBreak();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"[ \t\u00A0]+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\s*\n\s*")]
    private static partial Regex BlankLines();
}
