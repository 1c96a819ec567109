/*
 * Strips script blocks out of HTML while keeping application/ld+json structured data, and exposes
 * a pattern for markup between the closing head tag and the opening body tag.
 */
using System.Text.RegularExpressions;

namespace Dalrotix.Analysers.Html.Utilities;

public static partial class HtmlCleaner
{
    [GeneratedRegex("<script\\s*>[\\s\\S]*?<\\/script>", RegexOptions.IgnoreCase)]
    private static partial Regex ScriptTagWithoutAttributes();

    /// <summary>
    /// The lookahead rejects a tag only when its type attribute names application/ld+json in
    /// matching quotes (the \1 backreference). So &lt;script type='application/ld+json'&gt;
    /// survives, while &lt;script src=...&gt; is removed with everything up to the first closing
    /// tag.
    /// </summary>
    [GeneratedRegex(
        "<script(?![^>]*\\s+type\\s*=\\s*(['\"])application\\/ld\\+json\\1)[^>]*>[\\s\\S]*?<\\/script>", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex NonLdJsonScriptTag();

    [GeneratedRegex(
        @"(?<=</head>)(.*?)(?=<body\b[^>]*>)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline)]
    public static partial Regex HtmlBetweenHeadAndBody();

    [Obsolete("Use the string overload directly. This method converts to string internally and provides no performance benefit.")]
    public static string RemoveNonLdJsonScriptTags(ReadOnlyMemory<char> source)
        => RemoveNonLdJsonScriptTags(source.ToString());

    public static string RemoveNonLdJsonScriptTags(this string source)
    {
        // Fast path: if there's no script tag, return as-is
        if (!source.Contains("<script", StringComparison.OrdinalIgnoreCase))
            return source;

        // Remove all script tags except those of type application/ld+json
        return NonLdJsonScriptTag().Replace(source, string.Empty);
    }
}
