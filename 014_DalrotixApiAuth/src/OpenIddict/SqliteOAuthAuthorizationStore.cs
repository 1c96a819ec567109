/*
 * Stores OpenIddict authorization records in one OAuthAuthorization table through Dapper, sending
 * every statement through the shared main database session so it uses that session's connection
 * and transaction. Create, update and delete write the entity's fields straight to the table. The
 * setters only change the in-memory instance, so a caller must follow them with UpdateAsync for
 * the changes to be saved. Lookups by id, application or subject run filtered SQL, while the
 * generic finder, query-based count, get, list and paging load every row and filter in memory.
 * Scopes, properties and creation dates are kept in stored text form through OpenIddictJson
 * helpers and turned back by the getters, and every method returns an already-completed ValueTask.
 */
using System.Collections.Immutable;
using System.Data;
using System.Text.Json;
using Dapper;
using OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Dapper-backed OpenIddict authorization (consent) CRUD.
/// </summary>
internal sealed class SqliteOAuthAuthorizationStore : IOpenIddictAuthorizationStore<OAuthAuthorizationEntity>
{
    /// <summary>
    /// The store never opens or disposes a connection itself; each statement borrows whatever
    /// connection and transaction this session hands to Read.
    /// </summary>
    private readonly IMainDatabaseSession _session;

    public SqliteOAuthAuthorizationStore(IMainDatabaseSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Every call goes through here, writes included, despite the name; the session supplies the
    /// connection and an optional transaction, and each CommandDefinition passes that on as
    /// transaction: t so it joins the session's unit of work.
    /// </summary>
    private T Read<T>(Func<IDbConnection, IDbTransaction?, T> work) => _session.Execute(work);

    // --- CRUD -------------------------------------------------------------

    public ValueTask CreateAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        // Dapper binds the entity's properties by name to the @ parameters in InsertSql, so the
        // instance must already carry its Id because nothing in this class generates one.
        Read((c, t) => c.Execute(new CommandDefinition(InsertSql, authorization, transaction: t)));
        return default;
    }

    public ValueTask UpdateAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        // UpdateSql overwrites every column except Id from the instance, so a field left null in
        // memory becomes NULL in the row. When no row matches the Id, nothing is reported.
        Read((c, t) => c.Execute(new CommandDefinition(UpdateSql, authorization, transaction: t)));
        return default;
    }

    public ValueTask DeleteAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        // Only the Id is bound, so any other values on the instance play no part in which row is
        // removed.
        Read((c, t) => c.Execute(new CommandDefinition("DELETE FROM OAuthAuthorization WHERE Id = @Id;",
            new { authorization.Id }, transaction: t)));
        return default;
    }

    // --- Queries ----------------------------------------------------------

    public ValueTask<OAuthAuthorizationEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.QueryFirstOrDefault<OAuthAuthorizationEntity>(
            new CommandDefinition("SELECT " + Columns + " FROM OAuthAuthorization WHERE Id = @Id;", new { Id = identifier }, transaction: t))));

    /// <summary>
    /// Query turns the whole result into a List before wrapping it, so the rows are read when this
    /// method is called, not when the sequence is enumerated.
    /// </summary>
    public IAsyncEnumerable<OAuthAuthorizationEntity> FindByApplicationIdAsync(string identifier,
        CancellationToken cancellationToken) =>
        Query("SELECT " + Columns + " FROM OAuthAuthorization WHERE ApplicationId = @ApplicationId;", new { ApplicationId = identifier })
            .ToAsyncEnumerable();

    public IAsyncEnumerable<OAuthAuthorizationEntity> FindBySubjectAsync(string subject,
        CancellationToken cancellationToken) =>
        Query("SELECT " + Columns + " FROM OAuthAuthorization WHERE Subject = @Subject;", new { Subject = subject })
            .ToAsyncEnumerable();

    /// <summary>
    /// A null argument disables its filter, and the rest compare ordinally and case-sensitively
    /// against every row loaded by All. For scopes, a row matches only if its stored array holds
    /// every requested scope: asking for openid and email skips a row storing only openid, while an
    /// empty requested array matches all rows.
    /// </summary>
    public IAsyncEnumerable<OAuthAuthorizationEntity> FindAsync(string? subject, string? client,
        string? status, string? type, ImmutableArray<string>? scopes, CancellationToken cancellationToken) =>
        All()
            .Where(a => subject is null || string.Equals(a.Subject, subject, StringComparison.Ordinal))
            .Where(a => client is null || string.Equals(a.ApplicationId, client, StringComparison.Ordinal))
            .Where(a => status is null || string.Equals(a.Status, status, StringComparison.Ordinal))
            .Where(a => type is null || string.Equals(a.Type, type, StringComparison.Ordinal))
            .Where(a => scopes is null ||
                scopes.Value.All(s => OpenIddictJson.ReadArray(a.Scopes).Contains(s, StringComparer.Ordinal)))
            .ToAsyncEnumerable();

    // --- Aggregates / custom queries / pagination ------------------------

    public ValueTask<long> CountAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.ExecuteScalar<long>(
            new CommandDefinition("SELECT COUNT(*) FROM OAuthAuthorization;", transaction: t))));

    /// <summary>
    /// The caller's query runs as LINQ to Objects over an in-memory snapshot of the whole table, so
    /// it is never translated into SQL.
    /// </summary>
    public ValueTask<long> CountAsync<TResult>(
        Func<IQueryable<OAuthAuthorizationEntity>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return ValueTask.FromResult(query(All().AsQueryable()).LongCount());
    }

    /// <summary>
    /// Yields default when the caller's query produces no elements, after loading all rows the same
    /// way as the count overload.
    /// </summary>
    public ValueTask<TResult?> GetAsync<TState, TResult>(
        Func<IQueryable<OAuthAuthorizationEntity>, TState, IQueryable<TResult>> query, TState state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return ValueTask.FromResult(query(All().AsQueryable(), state).FirstOrDefault());
    }

    /// <summary>
    /// Paging happens in memory over rows in the order the unordered SELECT returned them. Offset
    /// 20 with count 10 yields list positions 20 to 29, and a null count takes everything after the
    /// offset.
    /// </summary>
    public IAsyncEnumerable<OAuthAuthorizationEntity> ListAsync(int? count, int? offset,
        CancellationToken cancellationToken) =>
        All().Skip(offset ?? 0).Take(count ?? int.MaxValue).ToAsyncEnumerable();

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
        Func<IQueryable<OAuthAuthorizationEntity>, TState, IQueryable<TResult>> query, TState state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return query(All().AsQueryable(), state).ToAsyncEnumerable();
    }

    /// <summary>
    /// The new instance is not persisted; it reaches the table only when passed to CreateAsync.
    /// </summary>
    public ValueTask<OAuthAuthorizationEntity> InstantiateAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(new OAuthAuthorizationEntity());

    // --- Cleanup ----------------------------------------------------------

    public ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        // Anything created before the threshold that is not in the "valid" state.
        var cutoff = OpenIddictJson.Now(threshold);
        // The threshold goes through the same OpenIddictJson.Now helper that SetCreationDateAsync
        // uses for writing, so both sides of the comparison share one stored form. Rows with no
        // creation date are never pruned, and the result is the affected-row count.
        long pruned = Read((c, t) => c.Execute(new CommandDefinition(
            "DELETE FROM OAuthAuthorization WHERE CreationDate IS NOT NULL AND CreationDate < @Cutoff " +
            "AND Status <> 'valid';", new { Cutoff = cutoff }, transaction: t)));
        return ValueTask.FromResult(pruned);
    }

    public ValueTask<long> RevokeAsync(string? subject, string? client, string? status, string? type,
        CancellationToken cancellationToken) =>
        ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "UPDATE OAuthAuthorization SET Status = 'revoked'\r\n" +
            "WHERE (@Subject IS NULL OR Subject = @Subject)\r\n" +
            "  AND (@Client IS NULL OR ApplicationId = @Client)\r\n" +
            "  AND (@Status IS NULL OR Status = @Status)\r\n" +
            "  AND (@Type IS NULL OR Type = @Type);",
            new { Subject = subject, Client = client, Status = status, Type = type },
            transaction: t))));

    /// <summary>
    /// Unlike RevokeAsync, the identifier is always compared, so a null here matches no rows under
    /// SQL's NULL comparison rules.
    /// </summary>
    public ValueTask<long> RevokeByApplicationIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "UPDATE OAuthAuthorization SET Status = 'revoked' WHERE ApplicationId = @ApplicationId;",
            new { ApplicationId = identifier }, transaction: t))));

    /// <summary>
    /// Returns how many rows were set to revoked, which includes rows already in that status.
    /// </summary>
    public ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken) =>
        ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "UPDATE OAuthAuthorization SET Status = 'revoked' WHERE Subject = @Subject;",
            new { Subject = subject }, transaction: t))));

    // --- Getters ----------------------------------------------------------

    public ValueTask<string?> GetIdAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
        => Field(authorization, a => a.Id);

    public ValueTask<string?> GetApplicationIdAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
        => Field(authorization, a => a.ApplicationId);

    public ValueTask<string?> GetSubjectAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
        => Field(authorization, a => a.Subject);

    public ValueTask<string?> GetStatusAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
        => Field(authorization, a => a.Status);

    public ValueTask<string?> GetTypeAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
        => Field(authorization, a => a.Type);

    /// <summary>
    /// CreationDate is parsed from its stored form by OpenIddictJson.ReadDate, the read-side
    /// counterpart of the Now conversion used by SetCreationDateAsync and PruneAsync.
    /// </summary>
    public ValueTask<DateTimeOffset?> GetCreationDateAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        return ValueTask.FromResult(OpenIddictJson.ReadDate(authorization.CreationDate));
    }

    /// <summary>
    /// The stored Scopes text is decoded on each call; to change scopes, call SetScopesAsync and
    /// then UpdateAsync.
    /// </summary>
    public ValueTask<ImmutableArray<string>> GetScopesAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        return ValueTask.FromResult(OpenIddictJson.ReadArray(authorization.Scopes));
    }

    /// <summary>
    /// Properties are rebuilt from stored text through OpenIddictJson.ReadMap, mirroring the Map
    /// call in SetPropertiesAsync.
    /// </summary>
    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OAuthAuthorizationEntity authorization, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        return ValueTask.FromResult(OpenIddictJson.ReadMap(authorization.Properties));
    }

    // --- Setters (mutate the in-memory instance; persisted via UpdateAsync) ---

    public ValueTask SetApplicationIdAsync(OAuthAuthorizationEntity authorization, string? identifier,
        CancellationToken cancellationToken) => Set(authorization, a => a.ApplicationId = identifier);

    public ValueTask SetSubjectAsync(OAuthAuthorizationEntity authorization, string? subject,
        CancellationToken cancellationToken) => Set(authorization, a => a.Subject = subject);

    public ValueTask SetStatusAsync(OAuthAuthorizationEntity authorization, string? status,
        CancellationToken cancellationToken) => Set(authorization, a => a.Status = status);

    public ValueTask SetTypeAsync(OAuthAuthorizationEntity authorization, string? type,
        CancellationToken cancellationToken) => Set(authorization, a => a.Type = type);

    /// <summary>
    /// A null date clears the column; otherwise the value is converted to the stored form that
    /// PruneAsync compares against its cutoff.
    /// </summary>
    public ValueTask SetCreationDateAsync(OAuthAuthorizationEntity authorization, DateTimeOffset? date,
        CancellationToken cancellationToken) => Set(authorization, a => a.CreationDate = date is null ? null : OpenIddictJson.Now(date.Value));

    /// <summary>
    /// Scopes are encoded by OpenIddictJson.Array into the single text column that FindAsync and
    /// GetScopesAsync decode with ReadArray.
    /// </summary>
    public ValueTask SetScopesAsync(OAuthAuthorizationEntity authorization, ImmutableArray<string> scopes,
        CancellationToken cancellationToken) => Set(authorization, a => a.Scopes = OpenIddictJson.Array(scopes));

    public ValueTask SetPropertiesAsync(OAuthAuthorizationEntity authorization,
        ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken) =>
        Set(authorization, a => a.Properties = OpenIddictJson.Map(properties));

    // --- Shared helpers ---------------------------------------------------

    private static ValueTask<string?> Field(OAuthAuthorizationEntity authorization,
        Func<OAuthAuthorizationEntity, string?> selector)
    {
        // Shared null check for the string getters, so every getter throws ArgumentNullException
        // on a null entity instead of failing inside the selector.
        ArgumentNullException.ThrowIfNull(authorization);
        return ValueTask.FromResult(selector(authorization));
    }

    /// <summary>
    /// Changes only the instance passed in; nothing reaches the database until UpdateAsync writes
    /// the whole entity.
    /// </summary>
    private static ValueTask Set(OAuthAuthorizationEntity authorization, Action<OAuthAuthorizationEntity> mutate)
    {
        ArgumentNullException.ThrowIfNull(authorization);
        mutate(authorization);
        return default;
    }

    /// <summary>
    /// Reads the entire table with no ORDER BY, so the row order seen by FindAsync, the query-based
    /// count, get and list, and the paging ListAsync depends on the database.
    /// </summary>
    private List<OAuthAuthorizationEntity> All() =>
        Read((c, t) => c.Query<OAuthAuthorizationEntity>(new CommandDefinition("SELECT " + Columns + " FROM OAuthAuthorization;", transaction: t)).ToList());

    private List<OAuthAuthorizationEntity> Query(string sql, object param) =>
        Read((c, t) => c.Query<OAuthAuthorizationEntity>(new CommandDefinition(sql, param, transaction: t)).ToList());

    /// <summary>
    /// Every SELECT reuses this list so Dapper can map columns to entity properties by name. A new
    /// persisted property needs adding here, in InsertSql and in UpdateSql.
    /// </summary>
    private const string Columns = "Id, ApplicationId, Subject, Status, Type, Scopes, Properties, CreationDate";

    private const string InsertSql =
        "INSERT INTO OAuthAuthorization (Id, ApplicationId, Subject, Status, Type, Scopes, Properties, CreationDate)\r\n" + "VALUES (@Id, @ApplicationId, @Subject, @Status, @Type, @Scopes, @Properties, @CreationDate);";

    /// <summary>
    /// Id appears only in the WHERE clause, so an entity's Id cannot be changed through
    /// UpdateAsync.
    /// </summary>
    private const string UpdateSql =
        "UPDATE OAuthAuthorization SET\r\n    ApplicationId = @ApplicationId, Subject = @Subject, Status = @Status, Type = @Type,\r\n    Scopes = @Scopes, Properties = @Properties, CreationDate = @CreationDate\r\nWHERE Id = @Id;";
}
