namespace Dalrotix.Api.Auth;

/// <summary>A raw SQLite row of a stored API key, used internally for hashing and
/// revocation checks. Lives alongside `SqliteApiKeyStore` so the raw column layout
/// is never exposed beyond the auth module.</summary>
internal sealed class ApiKeyRow
{
    /// <summary>The opaque lookup identifier (distinct from the secret half of `sk_&lt;keyId&gt;_&lt;secret&gt;`).</summary>
    public string KeyId { get; init; } = "";

    /// <summary>The user account this key belongs to.</summary>
    public string SubjectId { get; init; } = "";

    /// <summary>
    /// Display name, copied as is onto a replacement key.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>The key type.</summary>
    public string KeyType { get; init; } = "";

    /// <summary>The hash of the secret. Stored hashed so the secret is recoverable
    /// from neither this row nor a database leak.</summary>
    public string SecretHash { get; init; } = "";

    /// <summary>The encrypted-at-rest copy of the secret, used for display only and
    /// distinct from the verification hash; may be null.</summary>
    public string? EncryptedSecret { get; init; }

    /// <summary>The comma-separated scope set.</summary>
    public string Scopes { get; init; } = "";

    /// <summary>
    /// Timestamps are kept as the text read from the SQLite row.
    /// </summary>
    public string CreatedAt { get; init; } = "";

    public string? LastUsedAt { get; init; }

    /// <summary>
    /// Revocation time; null on a row that carries no revocation.
    /// </summary>
    public string? RevokedAt { get; init; }
}
