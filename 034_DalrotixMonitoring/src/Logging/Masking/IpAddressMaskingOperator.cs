/*
 * Replaces IPv4 addresses, and full or '::'-compressed IPv6 addresses, in free text with fixed
 * asterisk masks; empty input is returned unchanged.
 */
using System.Text.RegularExpressions;

namespace Dalrotix.Monitoring.Logging.Masking;

internal static partial class IpAddressMaskingOperator
{
    private const string MaskedIpv4 = "***.***.***.***";
    private const string MaskedIpv6 = "***:***:***:***";

    [GeneratedRegex(@"\b(?:(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.){3}(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\b")]
    internal static partial Regex Ipv4Pattern();

    [GeneratedRegex(@"\b[0-9a-fA-F]{1,4}(?::[0-9a-fA-F]{1,4}){7}\b")]
    internal static partial Regex FullIpv6Pattern();

    /// <summary>
    /// Every match contains '::'. The lookarounds stop a match from starting or ending inside a
    /// longer hex-or-colon run, so a bare '::' that is not next to a hex digit or colon is also
    /// masked.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9a-fA-F:])(?:[0-9a-fA-F]{1,4}:(?!:))*(?:[0-9a-fA-F]{1,4})?::(?:[0-9a-fA-F]{1,4}(?::(?!:)[0-9a-fA-F]{1,4})*)?(?![0-9a-fA-F:])")]
    internal static partial Regex CompressedIpv6Pattern();

    public static string Mask(string input)
    {
        if (input.Length == 0)
        {
            return input;
        }

        // IPv4 is masked first; its mask has no hex digits or colons, so the IPv6 passes cannot
        // match it again.
        var masked = Ipv4Pattern().Replace(input, MaskedIpv4);
        masked = FullIpv6Pattern().Replace(masked, MaskedIpv6);
        masked = CompressedIpv6Pattern().Replace(masked, MaskedIpv6);

        return masked;
    }
}
