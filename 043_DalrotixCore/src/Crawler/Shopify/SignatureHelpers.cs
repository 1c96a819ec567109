using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalrotix.Common.Cryptography;

/// <summary>
/// Reads the times of an HTTP message signature (RFC 9421) from its Signature-Input header value,
/// e.g. <c>sig1=("@authority");created=1700000000;expires=1700003600;keyid="..."</c>.
/// </summary>
public static partial class SignatureHelpers
{
    /// <summary>
    /// The created and expires parameters (Unix seconds) as local times; a parameter that is
    /// missing or not a number gives null.
    /// </summary>
    public static (DateTime? Created, DateTime? Expires) ExtractDateTimes(string signatureInput)
        => (ReadUnixTime(signatureInput, "created"), ReadUnixTime(signatureInput, "expires"));

    private static DateTime? ReadUnixTime(string signatureInput, string name)
    {
        foreach (Match match in SignatureParameter().Matches(signatureInput ?? string.Empty))
        {
            if (match.Groups["name"].Value.Equals(name, StringComparison.OrdinalIgnoreCase)
                && long.TryParse(match.Groups["value"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
            {
                return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
            }
        }

        return null;
    }

    [GeneratedRegex(@";\s*(?<name>[a-z]+)=(?<value>\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex SignatureParameter();
}
