/*
 * Issues, looks up, lists and revokes API keys stored in the ApiKey table of the main database.
 * Each operation opens its own DI scope to obtain an IMainDatabaseSession and runs its SQL through
 * that session's Execute, passing the session's transaction to Dapper. Timestamps are written as
 * round-trip "O" strings from the injected TimeProvider and parsed back with ParseTimestamp, so
 * stored and returned times match. ResolveAsync authenticates a presented secret and refreshes
 * LastUsedAt, while Insert, List, Get and Revoke manage keys on behalf of a given subject.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth;

/// <summary>
/// API key issuance, lookup and revocation against the main Dalrotix database.
/// Only a hash of the secret is stored.
/// </summary>
public sealed class SqliteApiKeyStore : IApiKeyProvider
{
    private const string InsertSql = """
        INSERT INTO ApiKey (KeyId, SubjectId, Name, KeyType, SecretHash, EncryptedSecret, Scopes, CreatedAt, LastUsedAt, RevokedAt)
        VALUES (@KeyId, @SubjectId, @Name, @KeyType, @SecretHash, @EncryptedSecret, @Scopes, @CreatedAt, NULL, NULL);
        """;

    /// <summary>
    /// Used by both ResolveAsync and Get, which filters ownership in code after the lookup.
    /// </summary>
    private const string SelectByKeyIdSql = "SELECT * FROM ApiKey WHERE KeyId = @KeyId;";

    /// <summary>
    /// All stored CreatedAt values are UTC "O" strings of equal length, so ordering them as text
    /// gives newest-first chronological order.
    /// </summary>
    private const string SelectBySubjectSql = "SELECT * FROM ApiKey WHERE SubjectId = @SubjectId ORDER BY CreatedAt DESC;";

    private const string TouchLastUsedSql = "UPDATE ApiKey SET LastUsedAt = @LastUsedAt WHERE KeyId = @KeyId;";

    /// <summary>
    /// The RevokedAt IS NULL guard makes revocation one-shot: a second call matches no row and
    /// keeps the original revocation time.
    /// </summary>
    private const string RevokeSql = "UPDATE ApiKey SET RevokedAt = @RevokedAt WHERE KeyId = @KeyId AND RevokedAt IS NULL;";

    /// <summary>
    /// Not a session itself: every method creates a scope, resolves IMainDatabaseSession from it,
    /// and disposes the scope when the call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly OpaqueSecretHasher _hasher;
    private readonly TimeProvider _timeProvider;

    // last_used_at is a write-amplification hazard on a busy key: only persist a
    // new value once the old one is at least this stale.
    private readonly TimeSpan _lastUsedDebounce = TimeSpan.FromMinutes(5);

    public SqliteApiKeyStore(IServiceScopeFactory scopeFactory, OpaqueSecretHasher hasher, TimeProvider timeProvider)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Runs synchronously and wraps the result in a ValueTask; null means "not authenticated",
    /// never an exception for a bad secret.
    /// </summary>
    public ValueTask<AuthPrincipal?> ResolveAsync(string presentedSecret, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The key id is parsed from the presented secret itself; a secret that does not parse
        // returns null before any database access.
        var keyId = ApiKeyFormat.TryParseKeyId(presentedSecret);

        if (keyId is null)
        {
            return ValueTask.FromResult<AuthPrincipal?>(null);
        }

        using var scope = _scopeFactory.CreateScope();
        var session = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>();

        var row = session.Execute((connection, transaction) =>
            connection.QueryFirstOrDefault<ApiKeyRow>(
                new CommandDefinition(SelectByKeyIdSql, new
                {
                    KeyId = keyId
                }, transaction)));

        // Missing row, revoked key and hash mismatch all give the same null result, so a caller
        // cannot tell which check failed.
        if (row is null || row.RevokedAt is not null || !_hasher.Verify(presentedSecret, row.SecretHash))
        {
            return ValueTask.FromResult<AuthPrincipal?>(null);
        }

        // Runs only after successful verification and reuses the lookup's session, still inside
        // the same scope.
        TouchLastUsedIfStale(session, row);

        // Stored scopes are space-separated text; they are split first, then passed through
        // AuthScopes.Expand before building the principal.
        var scopes = AuthScopes.Expand(SplitScopes(row.Scopes));

        var principal = new AuthPrincipal(
            row.SubjectId,
            row.Name,
            AuthCredentialKind.ApiKey,
            row.KeyId,
            scopes);

        return ValueTask.FromResult<AuthPrincipal?>(principal);
    }

    /// <summary>
    /// The caller supplies the key id and the already-computed hash; this method only persists them
    /// and never sees a plaintext secret.
    /// </summary>
    public ApiKeySummary Insert(string subjectId, ApiKeyCreateRequest request, string keyId, string secretHash)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        ArgumentNullException.ThrowIfNull(request);

        var createdAt = Now();

        using (var scope = _scopeFactory.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>().Execute((connection, transaction) =>
                connection.Execute(
                    new CommandDefinition(InsertSql, new
                    {
                        KeyId = keyId,
                        SubjectId = subjectId,
                        request.Name,
                        KeyType = request.Type.ToString(),
                        SecretHash = secretHash,

                        // Opaque keys are verified by hash only, so there is no
                        // plaintext secret to keep.
                        EncryptedSecret = (string?)null,
                        Scopes = string.Join(' ', request.Scopes),
                        CreatedAt = createdAt
                    }, transaction)));
        }

        // CreatedAt is parsed back from the exact string written, so the summary matches the row;
        // a new key has no last-used or revoked time.
        return new ApiKeySummary(keyId, request.Name, request.Type, request.Scopes,
            ParseTimestamp(createdAt), null, null);
    }

    public IReadOnlyList<ApiKeySummary> List(string subjectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);

        using var scope = _scopeFactory.CreateScope();

        var rows = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>()
            .Execute((connection, transaction) =>
                connection.Query<ApiKeyRow>(
                        new CommandDefinition(SelectBySubjectSql, new
                        {
                            SubjectId = subjectId
                        }, transaction))
                    .ToList());

        // A null result from Execute is treated as an empty list.
        return (rows ?? []).Select(ToSummary).ToList();
    }

    public bool Revoke(string subjectId, string keyId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);

        // A key may only be revoked by the user it was issued to.
        if (Get(subjectId, keyId) is null)
        {
            return false;
        }

        using var scope = _scopeFactory.CreateScope();

        var affected = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>().Execute((connection, transaction) =>
            connection.Execute(
                new CommandDefinition(RevokeSql, new
                {
                    RevokedAt = Now(),
                    KeyId = keyId
                }, transaction)));

        // False also when the key was already revoked, because RevokeSql then updates no row.
        return affected > 0;
    }

    public ApiKeySummary? Get(string subjectId, string keyId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyId);

        using var scope = _scopeFactory.CreateScope();

        var row = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>().Execute((connection, transaction) =>
            connection.QueryFirstOrDefault<ApiKeyRow>(
                new CommandDefinition(SelectByKeyIdSql, new
                {
                    KeyId = keyId
                }, transaction)));

        // Ordinal comparison: subject ids must match exactly, including case.
        if (row is null || !string.Equals(row.SubjectId, subjectId, StringComparison.Ordinal))
        {
            return null;
        }

        return ToSummary(row);
    }

    private void TouchLastUsedIfStale(IMainDatabaseSession session, ApiKeyRow row)
    {
        var now = _timeProvider.GetUtcNow();

        // Writes when LastUsedAt is empty or at least five minutes old. Example: last use 3
        // minutes ago gives 3+5 > now, so skip; 6 minutes ago gives 6+5 < now, so update.
        if (row.LastUsedAt is not null && ParseTimestamp(row.LastUsedAt) + _lastUsedDebounce > now)
        {
            return;
        }

        session.Execute((connection, transaction) =>
            connection.Execute(
                new CommandDefinition(TouchLastUsedSql, new
                {
                    LastUsedAt = now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    row.KeyId
                }, transaction)));
    }

    private static ApiKeySummary ToSummary(ApiKeyRow row) =>
        new(
            row.KeyId,
            row.Name,
            Enum.TryParse<ApiKeyType>(row.KeyType, out var type) ? type : ApiKeyType.Api,
            SplitScopes(row.Scopes).ToList(),
            ParseTimestamp(row.CreatedAt),
            row.LastUsedAt is null ? null : ParseTimestamp(row.LastUsedAt),
            row.RevokedAt is null ? null : ParseTimestamp(row.RevokedAt));

    private static IEnumerable<string> SplitScopes(string scopes) =>
        scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private string Now() => _timeProvider.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseTimestamp(string value) =>
        DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
}
