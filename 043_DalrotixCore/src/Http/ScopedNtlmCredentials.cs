using System;
using System.Net;

namespace Dalrotix.Core.Http;

/// <summary>
/// Supplies the NTLM credential only for Windows-integrated challenge schemes
/// (NTLM, Negotiate) and only for URIs inside the crawl credential scope.
/// Any other request gets no credential.
/// </summary>
internal sealed class ScopedNtlmCredentials : ICredentials
{
    /// <summary>
    /// Handed to the HTTP stack only through GetCredential, which gates it by scheme and URI.
    /// </summary>
    private readonly NetworkCredential _credential;
    private readonly CrawlCredentialScope _scope;

    public ScopedNtlmCredentials(NetworkCredential credential, CrawlCredentialScope scope)
    {
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
    }

    public NetworkCredential GetCredential(Uri uri, string authType)
    {
        // Basic, Digest or any other scheme gets null even for in-scope URIs, so the credential is
        // never offered in those forms. A null authType matches neither name.
        if (!IsWindowsIntegratedScheme(authType) || !_scope.IsInScope(uri))
        {
            return null;
        }

        return _credential;
    }

    private static bool IsWindowsIntegratedScheme(string authType)
        => string.Equals(authType, "NTLM", StringComparison.OrdinalIgnoreCase)
           || string.Equals(authType, "Negotiate", StringComparison.OrdinalIgnoreCase);
}
