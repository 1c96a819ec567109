namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Transport-neutral credential verification: turns a raw credential into
/// an authentication result.
/// </summary>
public interface ICredentialAuthenticator
{
    /// <summary>
    /// One entry point for every transport, returning a result rather than a principal.
    /// </summary>
    ValueTask<AuthenticationResult> AuthenticateAsync(AuthCredential credential, CancellationToken cancellationToken);
}
