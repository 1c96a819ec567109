namespace Dalrotix.HtmlParser.Abstractions.Text;

public static class StringSplitExtensions
{
    /// <summary>The comma-separated entries of the text ("nav, .ads" gives "nav" and ".ads"), trimmed, blank ones dropped.</summary>
    public static IEnumerable<string> SplitCommas(this string text) => text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
