using System.Text;

namespace Dalrotix.HtmlParser.Util;

/// <summary>
/// White-space clean-up for text read from the DOM, as a browser renders it: runs of white space
/// become one space.
/// </summary>
public static class WhiteSpace
{
    /// <summary>
    /// True when the text holds white space other than single spaces: tabs, line breaks,
    /// non-breaking spaces or two spaces in a row.
    /// </summary>
    public static bool ContainsReplaceableWhiteSpace(this ReadOnlySpan<char> text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == ' ')
            {
                if (i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
                {
                    return true;
                }
            }
            else if (char.IsWhiteSpace(c))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Collapses each run of white space to one space and trims both ends.
    /// </summary>
    public static string RemoveSuperfluousWhiteSpace(this ReadOnlySpan<char> text)
    {
        text = text.Trim();
        var sb = new StringBuilder(text.Length);
        var lastWasSpace = false;
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }

        return sb.ToString();
    }

}
