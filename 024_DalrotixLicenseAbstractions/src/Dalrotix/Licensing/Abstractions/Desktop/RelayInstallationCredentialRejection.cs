using System;
using System.Linq;
using System.Net.Http;

namespace Dalrotix.Licensing.Abstractions.Desktop;

/// <summary>
/// Header value set by the Relay browser shard on 401 responses when the caller presented an
/// internal API key and the failure is entirely proxy/credential related. Desktop callers use
/// <see cref="IsRejection"/> to decide whether to run the relay break-glass flow rather than
/// pattern-matching localized error strings.
/// </summary>
public static class RelayInstallationCredentialRejection
{
    /// <summary>
    /// Header and value are matched exactly and case-sensitively; the header name lookup itself is
    /// case-insensitive per HTTP.
    /// </summary>
    public const string HeaderName = "X-Dalrotix-Relay-Credential-Rejected";
    public const string HeaderValue = "1";

    public static bool IsRejection(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Any one matching value is enough, so a repeated header still counts as a rejection.
        return response.Headers.TryGetValues(HeaderName, out var values)
               && values.Any(value => string.Equals(value, HeaderValue, StringComparison.Ordinal));
    }
}
