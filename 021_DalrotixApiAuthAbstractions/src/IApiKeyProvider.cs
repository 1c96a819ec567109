namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Validates a presented API key secret and resolves it to a principal.
/// </summary>
public interface IApiKeyProvider
{
    /// <summary>
    /// A null result means the presented secret resolved to no principal.
    /// </summary>
    ValueTask<AuthPrincipal?> ResolveAsync(string presentedSecret, CancellationToken cancellationToken);
}
