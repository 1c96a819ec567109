/*
 * Shared compiled, case-aware patterns for HTML charset meta tags, Cache-Control max-age, empty
 * CSS media blocks, line breaks and whitespace runs. Each throws a timeout exception if a match
 * runs longer than 500 milliseconds.
 */
using System.Text.RegularExpressions;

namespace Dalrotix.Core.RegularExpressions;

internal static class RegexPatterns
{
    /// <summary>
    /// ExplicitCapture turns the unnamed parentheses here and in MaxAge into non-capturing groups,
    /// so only the whole match value is available.
    /// </summary>
    public static readonly Regex CharsetMeta = new(
  @"<meta(?!\s*(?:name|value)\s*=)(?:[^>]*?content\s*=[\s""']*)?([^>]*?)[\s""';]*charset\s*=[\s""']*([^\s""'/>]*)",
  RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase,
  RegexHelper.DefaultTimeout);

    public static readonly Regex MaxAge =
        new(@"max-age=(\d+)", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase,
            RegexHelper.DefaultTimeout);

    public static readonly Regex EmptyMediaQuery =
        new(@"@media[^{]+\{\s*}", RegexOptions.Compiled | RegexOptions.IgnoreCase, RegexHelper.DefaultTimeout);

    public static readonly Regex LineBreaks = new(@"[\n\r]+\s*", RegexOptions.Compiled, RegexHelper.DefaultTimeout);

    public static readonly Regex WhiteSpace = new(@"\s+", RegexOptions.Compiled, RegexHelper.DefaultTimeout);
}
