using System.Text.RegularExpressions;

namespace Dalrotix.Monitoring.Logging.Masking;

/// Detects email addresses and masks them, keeping the first character of the local
/// and domain parts and the top-level domain. Prevents email leakage in logs.
internal static partial class EmailMaskingOperator
{
    /// Matches email address structures.
    ///
    /// Structure: local@domain.tld where the local part includes letters, numbers and `.`, `_`,
    /// `%`, `+`, `-`, and the domain includes letters, numbers and `-`. Constraints:
    /// - Local part requires at least 1 character before `@`
    /// - Domain part requires at least 1 character after `@`
    /// - TLD requires 2 or more alphabetic characters
    [GeneratedRegex(
        @"(?<local>[a-zA-Z0-9._%+\-])[a-zA-Z0-9._%+\-]*@(?<domain>[a-zA-Z0-9\-])[a-zA-Z0-9\-]*\.(?<tld>[a-zA-Z]{2,})",
        RegexOptions.NonBacktracking)]
    internal static partial Regex EmailPattern();

    /// Broad email detection pattern for redaction, including URL-encoded <c>%40</c> separators.
    [GeneratedRegex(
        @"[^\s@<>""'(),;:=&?/\\]+(?:@|%40)[^\s@<>""'(),;:=&?/\\]+\.[\p{L}]{2,}",
        RegexOptions.IgnoreCase | RegexOptions.NonBacktracking)]
    internal static partial Regex AnyEmailPattern();

    /// Replaces every email-address shape with <c>***@***</c>, leaving the surrounding text intact.
    public static string Redact(string input)
    {
        // Empty input is returned unchanged; null throws.
        if (input.Length == 0)
        {
            return input;
        }

        // Keeps nothing of the address. The %40 branch also catches URL-encoded addresses such as
        // a%40b.io.
        return AnyEmailPattern().Replace(input, "***@***");
    }

    public static string Mask(string input)
    {
        if (input.Length == 0)
        {
            return input;
        }

        return EmailPattern().Replace(input, m =>
        {
            var local = m.Groups["local"].Value;
            var domain = m.Groups["domain"].Value;
            var tld = m.Groups["tld"].Value;
            return $"{local}***@{domain}***.{tld}";
        });
    }
}
