using System.Text.RegularExpressions;
using Serilog;

namespace Dalrotix.Common.Utilities;

/// <summary>
/// Mends regex patterns saved by older versions, which wrote forward slashes unescaped.
/// </summary>
public static class RegexCleaner
{
    private static readonly Regex SingleForwardSlash = new(@"(?<!\\)/", RegexOptions.Compiled);

    /// <summary>
    /// Escapes each forward slash not already preceded by a backslash; the pattern matches the same
    /// text afterwards. Logs at Debug when the pattern changed.
    /// </summary>
    public static string ReplaceInvalidSingleForwardSlash(string pattern, ILogger? logger = null)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return pattern;
        }

        var cleaned = SingleForwardSlash.Replace(pattern, @"\/");
        if (!string.Equals(cleaned, pattern, StringComparison.Ordinal))
        {
            logger?.Debug("Escaped forward slashes in regex {Pattern} to {CleanedPattern}", pattern, cleaned);
        }

        return cleaned;
    }
}
