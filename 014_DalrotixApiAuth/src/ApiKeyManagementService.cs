using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth;

/// <summary>Orchestrates API key management against the SQLite store: generate a key,
/// store only its hash, return the plaintext secret exactly once, list and revoke,
/// and rotate. Generation comes from <see cref="ApiKeyFormat"/> (a CSPRNG secret, a
/// stored lookup id) and hashing from <see cref="OpaqueSecretHasher"/>.
/// The acting account is always the authenticated caller from the management
/// subject provider, never a body field, path segment, or client override - the
/// caller cannot choose which account a key manages, so one account cannot create,
/// list, revoke, or rotate another account's key (OWASP Top 10 A01:2025 broken
/// access control). Revoke and rotate are scoped by the acting
/// account in their store calls so a key id owned by a different account can never
/// be mutated through this service. Rotation revokes the prior key and issues a
/// replacement, so the old secret is rejected once the new one is
/// returned.</summary>
/// <param name="store">The SQLite API key store.</param>
/// <param name="hasher">The opaque secret hasher.</param>
/// <param name="subjectProvider">Supplies the account the management methods act
/// against, from the resolved management principal.</param>
public sealed class ApiKeyManagementService(
    SqliteApiKeyStore store, OpaqueSecretHasher hasher, IManagementSubjectProvider subjectProvider) : IApiKeyManagementService
{
    public ValueTask<IReadOnlyList<ApiKeySummary>> ListAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The account always comes from the subject provider, so a caller lists only its own keys.
        return ValueTask.FromResult(store.List(subjectProvider.GetSubjectId()));
    }

    public ValueTask<ApiKeyCreated> CreateAsync(ApiKeyCreateRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Resolved before generation so a failing subject lookup leaves no key behind.
        var subjectId = subjectProvider.GetSubjectId();

        var (keyId, secretString) = ApiKeyFormat.Generate();
        // Only the hash reaches the store; the plaintext leaves solely through the returned
        // ApiKeyCreated.
        var summary = store.Insert(subjectId, request, keyId, hasher.Hash(secretString));
        return ValueTask.FromResult(new ApiKeyCreated(summary, secretString));
    }

    public ValueTask<bool> RevokeAsync(string keyId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(store.Revoke(subjectProvider.GetSubjectId(), keyId));
    }

    /// <summary>Rotates a key: finds the existing (still-active) key, revokes it, and
    /// inserts a replacement with the same name, type and scopes and a fresh secret.
    /// Returns null when no active key with <paramref name="keyId"/> exists, so an
    /// already-revoked or unknown key id cannot be rotated back into service.</summary>
    public ValueTask<ApiKeyCreated?> RegenerateAsync(string keyId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);
        cancellationToken.ThrowIfCancellationRequested();

        var subjectId = subjectProvider.GetSubjectId();
        var existing = store.Get(subjectId, keyId);
        // Unknown and already-revoked ids both give null, so a dead key cannot be revived by
        // rotating it.
        if (existing is null || existing.RevokedAtUtc is not null)
        {
            return ValueTask.FromResult<ApiKeyCreated?>(null);
        }

        var (newKeyId, secretString) = ApiKeyFormat.Generate();
        // The replacement keeps the old name, type and scopes; only the id and secret change.
        var request = new ApiKeyCreateRequest(existing.Name, existing.Type, existing.Scopes);
        // Insert runs before revoke: if the insert throws, the old key stays active and the caller
        // is never left without a working key. Between the two calls both keys are accepted.
        var summary = store.Insert(subjectId, request, newKeyId, hasher.Hash(secretString));
        store.Revoke(subjectId, keyId);
        return ValueTask.FromResult<ApiKeyCreated?>(new ApiKeyCreated(summary, secretString));
    }
}
