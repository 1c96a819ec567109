/*
 * Implements OpenIddict's token store over the OAuthToken table with Dapper, running every
 * statement synchronously through the main database session and returning already-completed
 * ValueTasks. The Get* and Set* members only read or change the in-memory entity, so a change made
 * through a setter reaches the table only when UpdateAsync or CreateAsync runs. Lookups by a
 * single key, counting, pruning and revocation filter in SQL. FindAsync and the query-taking
 * overloads first load every row through All() and then filter with LINQ-to-objects. Dates and
 * properties are converted through OpenIddictJson helpers on the way in and out.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// OpenIddict token store backed by the <c>OAuthToken</c> table, accessed through the main database session.
/// </summary>
internal sealed class SqliteOAuthTokenStore : IOpenIddictTokenStore<OAuthTokenEntity>
{
    /// <summary>
    /// Every SELECT uses this column list so Dapper maps the same set of columns onto
    /// OAuthTokenEntity by name; keep it in step with InsertSql, UpdateSql and the entity's
    /// properties.
    /// </summary>
    private const string Columns =
        "Id, ApplicationId, AuthorizationId, Subject, Status, Type, ReferenceId, Payload, Properties, CreationDate, ExpirationDate, RedemptionDate";

    /// <summary>
    /// Supplies the connection and the current transaction for each call; the store holds no other
    /// state.
    /// </summary>
    private readonly IMainDatabaseSession _session;

    public SqliteOAuthTokenStore(IMainDatabaseSession session) => _session = session ?? throw new ArgumentNullException(nameof(session));

    /// <summary>
    /// All database access, reads and writes alike, goes through here; the transaction passed to
    /// work may be null.
    /// </summary>
    private T Read<T>(Func<System.Data.IDbConnection, System.Data.IDbTransaction?, T> work) => _session.Execute(work);

    /// <summary>
    /// Dapper binds each @-parameter from the token property of the same name.
    /// </summary>
    private const string InsertSql =
        "INSERT INTO OAuthToken (Id, ApplicationId, AuthorizationId, Subject, Status, Type, ReferenceId, Payload, Properties, CreationDate, ExpirationDate, RedemptionDate)\r\n" +
        "VALUES (@Id, @ApplicationId, @AuthorizationId, @Subject, @Status, @Type, @ReferenceId, @Payload, @Properties, @CreationDate, @ExpirationDate, @RedemptionDate);";

    /// <summary>
    /// Rewrites every column except Id; if no row has that Id nothing changes, and the affected-row
    /// count from Execute is discarded.
    /// </summary>
    private const string UpdateSql =
        "UPDATE OAuthToken SET\r\n" +
        "    ApplicationId = @ApplicationId, AuthorizationId = @AuthorizationId, Subject = @Subject, Status = @Status,\r\n" +
        "    Type = @Type, ReferenceId = @ReferenceId, Payload = @Payload, Properties = @Properties,\r\n" +
        "    CreationDate = @CreationDate, ExpirationDate = @ExpirationDate, RedemptionDate = @RedemptionDate\r\n" +
        "WHERE Id = @Id;";

    /// <summary>
    /// The insert finishes before the method returns, so the returned ValueTask is already
    /// complete.
    /// </summary>
    public ValueTask CreateAsync(OAuthTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);
        Read((c, t) => c.Execute(new CommandDefinition(InsertSql, token, t)));
        return default;
    }

    public ValueTask UpdateAsync(OAuthTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);
        Read((c, t) => c.Execute(new CommandDefinition(UpdateSql, token, t)));
        return default;
    }

    public ValueTask DeleteAsync(OAuthTokenEntity token, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(token);
        // Only the Id is bound; deleting a token that is no longer stored affects zero rows and
        // raises no error.
        Read((c, t) => c.Execute(new CommandDefinition("DELETE FROM OAuthToken WHERE Id = @Id;", new { Id = token.Id }, t)));
        return default;
    }

    /// <summary>
    /// QueryFirstOrDefault yields null when no row matches, so a missing token comes back as a null
    /// result rather than an exception.
    /// </summary>
    public ValueTask<OAuthTokenEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.QueryFirstOrDefault<OAuthTokenEntity>(new CommandDefinition($"SELECT {Columns} FROM OAuthToken WHERE Id = @Id;", new { Id = identifier }, t))));

    public ValueTask<OAuthTokenEntity?> FindByReferenceIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.QueryFirstOrDefault<OAuthTokenEntity>(new CommandDefinition($"SELECT {Columns} FROM OAuthToken WHERE ReferenceId = @ReferenceId;", new { ReferenceId = identifier }, t))));

    /// <summary>
    /// Query buffers all matching rows into a list before wrapping them as an async sequence, so
    /// the database is read when the method is called, not when the result is enumerated.
    /// </summary>
    public IAsyncEnumerable<OAuthTokenEntity> FindByApplicationIdAsync(string identifier, CancellationToken cancellationToken) =>
        Query($"SELECT {Columns} FROM OAuthToken WHERE ApplicationId = @ApplicationId;", new { ApplicationId = identifier }).ToAsyncEnumerable();

    public IAsyncEnumerable<OAuthTokenEntity> FindByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken) =>
        Query($"SELECT {Columns} FROM OAuthToken WHERE AuthorizationId = @AuthorizationId;", new { AuthorizationId = identifier }).ToAsyncEnumerable();

    public IAsyncEnumerable<OAuthTokenEntity> FindBySubjectAsync(string subject, CancellationToken cancellationToken) =>
        Query($"SELECT {Columns} FROM OAuthToken WHERE Subject = @Subject;", new { Subject = subject }).ToAsyncEnumerable();

    /// <summary>
    /// A null argument switches off its filter and comparisons are ordinal, so they are
    /// case-sensitive; for example, subject "user-1" with the other three null returns only rows
    /// whose Subject is exactly "user-1".
    /// </summary>
    public IAsyncEnumerable<OAuthTokenEntity> FindAsync(string? subject, string? client, string? status, string? type, CancellationToken cancellationToken) =>
        All().Where(x => subject is null || string.Equals(x.Subject, subject, StringComparison.Ordinal))
             .Where(x => client is null || string.Equals(x.ApplicationId, client, StringComparison.Ordinal))
             .Where(x => status is null || string.Equals(x.Status, status, StringComparison.Ordinal))
             .Where(x => type is null || string.Equals(x.Type, type, StringComparison.Ordinal))
             .ToAsyncEnumerable();

    /// <summary>
    /// Counts in SQL, unlike the generic overload below, which loads every row.
    /// </summary>
    public ValueTask<long> CountAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.ExecuteScalar<long>(new CommandDefinition("SELECT COUNT(*) FROM OAuthToken;", transaction: t))));

    public ValueTask<long> CountAsync<TResult>(Func<IQueryable<OAuthTokenEntity>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The caller's query runs as LINQ-to-objects over the full list returned by All().
        return ValueTask.FromResult(query(All().AsQueryable()).LongCount());
    }

    public ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<OAuthTokenEntity>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // FirstOrDefault gives default(TResult) when the query yields nothing.
        return ValueTask.FromResult(query(All().AsQueryable(), state).FirstOrDefault());
    }

    public IAsyncEnumerable<OAuthTokenEntity> ListAsync(int? count, int? offset, CancellationToken cancellationToken) =>
        All().Skip(offset ?? 0).Take(count ?? int.MaxValue).ToAsyncEnumerable();

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<OAuthTokenEntity>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return query(All().AsQueryable(), state).ToAsyncEnumerable();
    }

    /// <summary>
    /// The new entity is not stored until it is passed to CreateAsync.
    /// </summary>
    public ValueTask<OAuthTokenEntity> InstantiateAsync(CancellationToken cancellationToken) => ValueTask.FromResult(new OAuthTokenEntity());

    public ValueTask<long> PruneAsync(DateTimeOffset threshold, CancellationToken cancellationToken)
    {
        // The cutoff goes through the same OpenIddictJson.Now conversion as the Set*Date setters,
        // so it compares in the same form as the stored dates.
        var cutoff = OpenIddictJson.Now(threshold);
        // Removes tokens that expired before the cutoff, and tokens in one of the three listed
        // statuses created before the cutoff; a valid token with no expiration date is never
        // pruned. Returns the number of deleted rows.
        return ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "DELETE FROM OAuthToken\r\n" +
            "WHERE (ExpirationDate IS NOT NULL AND ExpirationDate < @Cutoff)\r\n" +
            "   OR (Status IN ('revoked', 'redeemed', 'inactive') AND CreationDate IS NOT NULL AND CreationDate < @Cutoff);",
            new { Cutoff = cutoff }, t))));
    }

    public ValueTask<long> RevokeAsync(string? subject, string? client, string? status, string? type, CancellationToken cancellationToken) =>
        ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "UPDATE OAuthToken SET Status = 'revoked'\r\n" +
            "WHERE (@Subject IS NULL OR Subject = @Subject)\r\n" +
            "  AND (@Client IS NULL OR ApplicationId = @Client)\r\n" +
            "  AND (@Status IS NULL OR Status = @Status)\r\n" +
            "  AND (@Type IS NULL OR Type = @Type);",
            new { Subject = subject, Client = client, Status = status, Type = type }, t))));

    /// <summary>
    /// Marks every token of the application as revoked and returns the number of rows matched.
    /// </summary>
    public ValueTask<long> RevokeByApplicationIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "UPDATE OAuthToken SET Status = 'revoked' WHERE ApplicationId = @ApplicationId;",
            new { ApplicationId = identifier }, t))));

    /// <summary>
    /// Same as above, keyed on the authorization that the tokens belong to.
    /// </summary>
    public ValueTask<long> RevokeByAuthorizationIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "UPDATE OAuthToken SET Status = 'revoked' WHERE AuthorizationId = @AuthorizationId;",
            new { AuthorizationId = identifier }, t))));

    /// <summary>
    /// Same again, keyed on the subject.
    /// </summary>
    public ValueTask<long> RevokeBySubjectAsync(string subject, CancellationToken cancellationToken) =>
        ValueTask.FromResult((long)Read((c, t) => c.Execute(new CommandDefinition(
            "UPDATE OAuthToken SET Status = 'revoked' WHERE Subject = @Subject;",
            new { Subject = subject }, t))));

    /// <summary>
    /// These getters read the entity passed in and never touch the database; a null token throws
    /// ArgumentNullException.
    /// </summary>
    public ValueTask<string?> GetIdAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.Id);
    public ValueTask<string?> GetApplicationIdAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.ApplicationId);
    public ValueTask<string?> GetAuthorizationIdAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.AuthorizationId);
    public ValueTask<string?> GetSubjectAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.Subject);
    public ValueTask<string?> GetStatusAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.Status);
    public ValueTask<string?> GetTypeAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.Type);
    public ValueTask<string?> GetReferenceIdAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.ReferenceId);
    public ValueTask<string?> GetPayloadAsync(OAuthTokenEntity token, CancellationToken cancellationToken) => Field(token, x => x.Payload);

    /// <summary>
    /// Stored values are converted back with OpenIddictJson.ReadDate and ReadMap; how they treat
    /// empty or null input is decided there.
    /// </summary>
    public ValueTask<DateTimeOffset?> GetCreationDateAsync(OAuthTokenEntity token, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(token); return ValueTask.FromResult(OpenIddictJson.ReadDate(token.CreationDate)); }
    public ValueTask<DateTimeOffset?> GetExpirationDateAsync(OAuthTokenEntity token, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(token); return ValueTask.FromResult(OpenIddictJson.ReadDate(token.ExpirationDate)); }
    public ValueTask<DateTimeOffset?> GetRedemptionDateAsync(OAuthTokenEntity token, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(token); return ValueTask.FromResult(OpenIddictJson.ReadDate(token.RedemptionDate)); }
    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OAuthTokenEntity token, CancellationToken cancellationToken) { ArgumentNullException.ThrowIfNull(token); return ValueTask.FromResult(OpenIddictJson.ReadMap(token.Properties)); }

    /// <summary>
    /// The setters only mutate the entity; the values persist once UpdateAsync or CreateAsync
    /// writes the token.
    /// </summary>
    public ValueTask SetApplicationIdAsync(OAuthTokenEntity token, string? identifier, CancellationToken cancellationToken) => Set(token, x => x.ApplicationId = identifier);
    public ValueTask SetAuthorizationIdAsync(OAuthTokenEntity token, string? identifier, CancellationToken cancellationToken) => Set(token, x => x.AuthorizationId = identifier);
    public ValueTask SetSubjectAsync(OAuthTokenEntity token, string? subject, CancellationToken cancellationToken) => Set(token, x => x.Subject = subject);
    public ValueTask SetStatusAsync(OAuthTokenEntity token, string? status, CancellationToken cancellationToken) => Set(token, x => x.Status = status);
    public ValueTask SetTypeAsync(OAuthTokenEntity token, string? type, CancellationToken cancellationToken) => Set(token, x => x.Type = type);
    public ValueTask SetReferenceIdAsync(OAuthTokenEntity token, string? identifier, CancellationToken cancellationToken) => Set(token, x => x.ReferenceId = identifier);
    public ValueTask SetPayloadAsync(OAuthTokenEntity token, string? payload, CancellationToken cancellationToken) => Set(token, x => x.Payload = payload);
    /// <summary>
    /// A null date clears the column, while any other value is stored in the OpenIddictJson.Now
    /// form that PruneAsync compares against.
    /// </summary>
    public ValueTask SetCreationDateAsync(OAuthTokenEntity token, DateTimeOffset? date, CancellationToken cancellationToken) => Set(token, x => x.CreationDate = date is null ? null : OpenIddictJson.Now(date.Value));
    public ValueTask SetExpirationDateAsync(OAuthTokenEntity token, DateTimeOffset? date, CancellationToken cancellationToken) => Set(token, x => x.ExpirationDate = date is null ? null : OpenIddictJson.Now(date.Value));
    public ValueTask SetRedemptionDateAsync(OAuthTokenEntity token, DateTimeOffset? date, CancellationToken cancellationToken) => Set(token, x => x.RedemptionDate = date is null ? null : OpenIddictJson.Now(date.Value));
    /// <summary>
    /// The dictionary is serialized with OpenIddictJson.Map, including when it is null.
    /// </summary>
    public ValueTask SetPropertiesAsync(OAuthTokenEntity token, ImmutableDictionary<string, JsonElement>? properties, CancellationToken cancellationToken) => Set(token, x => x.Properties = OpenIddictJson.Map(properties));

    /// <summary>
    /// Shared helpers for the one-line members above, so each one applies the same null check on
    /// token.
    /// </summary>
    private static ValueTask<string?> Field(OAuthTokenEntity token, Func<OAuthTokenEntity, string?> selector) { ArgumentNullException.ThrowIfNull(token); return ValueTask.FromResult(selector(token)); }
    private static ValueTask Set(OAuthTokenEntity token, Action<OAuthTokenEntity> mutate) { ArgumentNullException.ThrowIfNull(token); mutate(token); return default; }

    /// <summary>
    /// Reads the whole table on every call; FindAsync, ListAsync and the query-taking overloads all
    /// rely on it.
    /// </summary>
    private List<OAuthTokenEntity> All() => Read((c, t) => c.Query<OAuthTokenEntity>(new CommandDefinition($"SELECT {Columns} FROM OAuthToken;", transaction: t)).ToList());

    /// <summary>
    /// Runs the given SQL with its parameter object and buffers the results into a list inside the
    /// session call.
    /// </summary>
    private List<OAuthTokenEntity> Query(string sql, object param) => Read((c, t) => c.Query<OAuthTokenEntity>(new CommandDefinition(sql, param, t)).ToList());
}
