/*
 * Declares asynchronous list, create, revoke and regenerate operations on API keys, each taking a
 * cancellation token; listing yields ApiKeySummary items.
 */
namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// API-key management for the current Dalrotix user.
/// </summary>
public interface IApiKeyManagementService
{
    ValueTask<IReadOnlyList<ApiKeySummary>> ListAsync(CancellationToken cancellationToken);

    ValueTask<ApiKeyCreated> CreateAsync(
        ApiKeyCreateRequest request,
        CancellationToken cancellationToken);

    ValueTask<bool> RevokeAsync(string keyId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the same ApiKeyCreated type as CreateAsync.
    /// </summary>
    ValueTask<ApiKeyCreated> RegenerateAsync(string keyId, CancellationToken cancellationToken);
}
