/*
 * Redacts credential-shaped text with three regex passes in a fixed order: Bearer tokens, then
 * api-key assignments, then password or pwd assignments, each keeping its keyword and replacing
 * the value with asterisks.
 */
using System.Text.RegularExpressions;

namespace Dalrotix.Monitoring.Logging.Masking;

/// Masks Bearer tokens, API keys, and password assignments to prevent credential leakage.
internal static partial class AuthTokenMaskingOperator
{
    [GeneratedRegex(@"Bearer\s+\S+")]
    internal static partial Regex BearerPattern();

    [GeneratedRegex(@"(api[_\-]?key)\s*([=:])\s*\S+", RegexOptions.IgnoreCase)]
    internal static partial Regex ApiKeyPattern();

    [GeneratedRegex(@"(password|pwd)\s*=\s*[^;\s]+", RegexOptions.IgnoreCase)]
    internal static partial Regex PasswordPattern();

    public static string Mask(string input)
    {
        if (input.Length == 0)
        {
            return input;
        }
        var result = BearerPattern().Replace(input, "Bearer ***");
        // Groups 1 and 2 keep the original key spelling and separator, so "API-Key : abc" becomes
        // "API-Key:***".
        result = ApiKeyPattern().Replace(result, m => $"{m.Groups[1].Value}{m.Groups[2].Value}***");
        result = PasswordPattern().Replace(result, m => $"{m.Groups[1].Value}=***");
        return result;
    }
}
