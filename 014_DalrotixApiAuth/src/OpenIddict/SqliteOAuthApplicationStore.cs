/*
 * Persists OpenIddict client applications in the OAuthApplication table with Dapper. Every
 * statement runs through the injected database session, so it joins whatever connection and
 * transaction that session supplies. Create, update and delete write the whole entity at once. The
 * many get and set members only read or change the in-memory entity, and setter changes reach the
 * database only when UpdateAsync or CreateAsync is called afterward. List-valued and map-valued
 * columns hold JSON text that OpenIddictJson converts on each get and set. LINQ queries, list
 * paging and redirect URI lookups load every row and filter in memory, and every method finishes
 * synchronously before returning an already completed ValueTask.
 */
namespace Dalrotix.Api.Auth.OpenIddict;

using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.IdentityModel.Tokens;
using global::OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

/// <summary>The OpenIddict application store over the OAuthApplication table.</summary>
internal sealed class SqliteOAuthApplicationStore : IOpenIddictApplicationStore<OAuthApplicationEntity>
{
    /// <summary>
    /// Column list shared by every SELECT; Dapper matches each column name to the entity property
    /// of the same name, so a new column needs a matching property and must also appear in the
    /// insert and update statements to round-trip.
    /// </summary>
    private const string Columns =
        "Id, ClientId, ClientSecret, ClientType, ApplicationType, ConsentType, DisplayName, DisplayNames, " +
        "Permissions, PostLogoutRedirectUris, RedirectUris, Requirements, Settings, Properties, JsonWebKeySet, CreatedAt";

    private const string InsertSql = """
        INSERT INTO OAuthApplication (Id, ClientId, ClientSecret, ClientType, ApplicationType, ConsentType, DisplayName, DisplayNames, Permissions, PostLogoutRedirectUris, RedirectUris, Requirements, Settings, Properties, JsonWebKeySet, CreatedAt)
        VALUES (@Id, @ClientId, @ClientSecret, @ClientType, @ApplicationType, @ConsentType, @DisplayName, @DisplayNames, @Permissions, @PostLogoutRedirectUris, @RedirectUris, @Requirements, @Settings, @Properties, @JsonWebKeySet, @CreatedAt);
        """;

    /// <summary>
    /// Rewrites every column except Id, which selects the row, and CreatedAt, so the timestamp
    /// stamped at insert survives later updates; an Id matching no row updates nothing and raises
    /// no error here.
    /// </summary>
    private const string UpdateSql = """
        UPDATE OAuthApplication SET
            ClientId = @ClientId, ClientSecret = @ClientSecret, ClientType = @ClientType, ApplicationType = @ApplicationType,
            ConsentType = @ConsentType, DisplayName = @DisplayName, DisplayNames = @DisplayNames, Permissions = @Permissions,
            PostLogoutRedirectUris = @PostLogoutRedirectUris, RedirectUris = @RedirectUris, Requirements = @Requirements,
            Settings = @Settings, Properties = @Properties, JsonWebKeySet = @JsonWebKeySet
        WHERE Id = @Id;
        """;

    /// <summary>
    /// Session that supplies the connection and any ambient transaction; this class never opens or
    /// disposes a connection itself.
    /// </summary>
    private readonly IMainDatabaseSession _session;

    public SqliteOAuthApplicationStore(IMainDatabaseSession session) =>
        _session = session ?? throw new ArgumentNullException(nameof(session));

    /// <summary>
    /// Single gateway to the database for writes as well as reads: the session's Execute hands the
    /// work a connection and a transaction that may be null, and passing that transaction into each
    /// CommandDefinition keeps the command inside it.
    /// </summary>
    private T Read<T>(Func<IDbConnection, IDbTransaction?, T> work) => _session.Execute(work);

    public ValueTask CreateAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        // Only a missing timestamp is filled in, as a round-trip "O" format UTC string; a value
        // the caller already set is kept unchanged.
        application.CreatedAt ??= DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        // Runs synchronously, so a database failure throws from CreateAsync itself rather than
        // from an awaited task.
        Read((c, t) => c.Execute(new CommandDefinition(InsertSql, application, t)));
        return ValueTask.CompletedTask;
    }

    public ValueTask UpdateAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        // Writes the entity's current values, which is how changes made through the Set methods
        // get saved.
        Read((c, t) => c.Execute(new CommandDefinition(UpdateSql, application, t)));
        return ValueTask.CompletedTask;
    }

    public ValueTask DeleteAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        // Only the Id is sent, through an anonymous object, so other fields of the entity play no
        // part; deleting an absent Id affects no rows.
        Read((c, t) => c.Execute(new CommandDefinition("DELETE FROM OAuthApplication WHERE Id = @Id;", new { application.Id }, t)));
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Returns null when no row has that Id; QueryFirstOrDefault maps the first matching row by
    /// column name.
    /// </summary>
    public ValueTask<OAuthApplicationEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.QueryFirstOrDefault<OAuthApplicationEntity>(
            new CommandDefinition($"SELECT {Columns} FROM OAuthApplication WHERE Id = @Id;", new { Id = identifier }, t))));

    /// <summary>
    /// Returns null when no row has that ClientId; if several rows shared one, the first row the
    /// database returned would be used.
    /// </summary>
    public ValueTask<OAuthApplicationEntity?> FindByClientIdAsync(string identifier, CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.QueryFirstOrDefault<OAuthApplicationEntity>(
            new CommandDefinition($"SELECT {Columns} FROM OAuthApplication WHERE ClientId = @ClientId;", new { ClientId = identifier }, t))));

    /// <summary>
    /// Unlike the generic overload below, this one counts in SQL with COUNT(*) and reads the scalar
    /// as a long.
    /// </summary>
    public ValueTask<long> CountAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(Read((c, t) => c.ExecuteScalar<long>(
            new CommandDefinition("SELECT COUNT(*) FROM OAuthApplication;", null, t))));

    // The LINQ async surface reads everything, then runs the query.
    public ValueTask<long> CountAsync<TResult>(
        Func<IQueryable<OAuthApplicationEntity>, IQueryable<TResult>> query,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The list from All is wrapped as an in-memory queryable, so the caller's query runs as
        // LINQ to Objects and LongCount counts its results; an empty table gives 0.
        return ValueTask.FromResult(query(All().AsQueryable()).LongCount());
    }

    public ValueTask<TResult?> GetAsync<TState, TResult>(
        Func<IQueryable<OAuthApplicationEntity>, TState, IQueryable<TResult>> query,
        TState state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Passes state through to the caller's query over all loaded rows, and FirstOrDefault
        // yields default, null for reference results, when nothing matches.
        return ValueTask.FromResult(query(All().AsQueryable(), state).FirstOrDefault());
    }

    /// <summary>
    /// Paging happens after every row is loaded: a null offset means 0 and a null count means
    /// int.MaxValue, so count 10 with offset 20 yields the 21st through 30th rows in the order the
    /// SELECT returned them.
    /// </summary>
    public IAsyncEnumerable<OAuthApplicationEntity> ListAsync(
        int? count,
        int? offset,
        CancellationToken cancellationToken) =>
        All().Skip(offset ?? 0).Take(count ?? int.MaxValue).ToAsyncEnumerable();

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(
        Func<IQueryable<OAuthApplicationEntity>, TState, IQueryable<TResult>> query,
        TState state,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The whole table is read when this method is called, before enumeration starts, and the
        // query's results are then streamed from memory.
        return query(All().AsQueryable(), state).ToAsyncEnumerable();
    }

    /// <summary>
    /// Gives a blank entity without touching the database; it is stored only once CreateAsync is
    /// called with it.
    /// </summary>
    public ValueTask<OAuthApplicationEntity> InstantiateAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult(new OAuthApplicationEntity());

    /// <summary>
    /// The plain string getters all go through Field, which returns the property unchanged,
    /// including null.
    /// </summary>
    public ValueTask<string?> GetIdAsync(OAuthApplicationEntity application, CancellationToken cancellationToken) => Field(application, a => a.Id);

    public ValueTask<string?> GetClientIdAsync(OAuthApplicationEntity application, CancellationToken cancellationToken) => Field(application, a => a.ClientId);

    public ValueTask<string?> GetClientSecretAsync(OAuthApplicationEntity application, CancellationToken cancellationToken) => Field(application, a => a.ClientSecret);

    public ValueTask<string?> GetClientTypeAsync(OAuthApplicationEntity application, CancellationToken cancellationToken) => Field(application, a => a.ClientType);

    public ValueTask<string?> GetApplicationTypeAsync(OAuthApplicationEntity application, CancellationToken cancellationToken) => Field(application, a => a.ApplicationType);

    public ValueTask<string?> GetConsentTypeAsync(OAuthApplicationEntity application, CancellationToken cancellationToken) => Field(application, a => a.ConsentType);

    public ValueTask<string?> GetDisplayNameAsync(OAuthApplicationEntity application, CancellationToken cancellationToken) => Field(application, a => a.DisplayName);

    /// <summary>
    /// The DisplayNames column holds culture-keyed JSON text that OpenIddictJson.ReadCulture parses
    /// on every call, with no caching on the entity.
    /// </summary>
    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(OpenIddictJson.ReadCulture(application.DisplayNames));
    }

    /// <summary>
    /// Permissions, both redirect URI lists and requirements are each stored as a JSON array of
    /// strings and decoded by OpenIddictJson.ReadArray.
    /// </summary>
    public ValueTask<ImmutableArray<string>> GetPermissionsAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(OpenIddictJson.ReadArray(application.Permissions));
    }

    public ValueTask<ImmutableArray<string>> GetPostLogoutRedirectUrisAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(OpenIddictJson.ReadArray(application.PostLogoutRedirectUris));
    }

    public ValueTask<ImmutableArray<string>> GetRedirectUrisAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(OpenIddictJson.ReadArray(application.RedirectUris));
    }

    public ValueTask<ImmutableArray<string>> GetRequirementsAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(OpenIddictJson.ReadArray(application.Requirements));
    }

    public ValueTask<ImmutableDictionary<string, string>> GetSettingsAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(OpenIddictJson.ReadStringMap(application.Settings));
    }

    /// <summary>
    /// Properties hold arbitrary JSON values per key, so they come back as JsonElement rather than
    /// as strings like Settings.
    /// </summary>
    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(OpenIddictJson.ReadMap(application.Properties));
    }

    public ValueTask<JsonWebKeySet?> GetJsonWebKeySetAsync(OAuthApplicationEntity application, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(application);
        // Both null and empty text mean no key set; any other text is handed to the JsonWebKeySet
        // constructor to parse.
        return ValueTask.FromResult(string.IsNullOrEmpty(application.JsonWebKeySet) ? null : new JsonWebKeySet(application.JsonWebKeySet!));
    }

    /// <summary>
    /// Setters change only the entity in memory through Set; nothing is written until UpdateAsync
    /// or CreateAsync runs with the same entity.
    /// </summary>
    public ValueTask SetClientIdAsync(OAuthApplicationEntity application, string? identifier, CancellationToken cancellationToken) => Set(application, a => a.ClientId = identifier);

    public ValueTask SetClientSecretAsync(OAuthApplicationEntity application, string? secret, CancellationToken cancellationToken) => Set(application, a => a.ClientSecret = secret);

    public ValueTask SetClientTypeAsync(OAuthApplicationEntity application, string? type, CancellationToken cancellationToken) => Set(application, a => a.ClientType = type);

    public ValueTask SetApplicationTypeAsync(OAuthApplicationEntity application, string? type, CancellationToken cancellationToken) => Set(application, a => a.ApplicationType = type);

    public ValueTask SetConsentTypeAsync(OAuthApplicationEntity application, string? type, CancellationToken cancellationToken) => Set(application, a => a.ConsentType = type);

    public ValueTask SetDisplayNameAsync(OAuthApplicationEntity application, string? name, CancellationToken cancellationToken) => Set(application, a => a.DisplayName = name);

    /// <summary>
    /// The immutable collection is turned into JSON text by OpenIddictJson before being stored on
    /// the entity, the reverse of the matching getter.
    /// </summary>
    public ValueTask SetDisplayNamesAsync(OAuthApplicationEntity application, ImmutableDictionary<CultureInfo, string> names, CancellationToken cancellationToken) =>
        Set(application, a => a.DisplayNames = OpenIddictJson.Culture(names));

    public ValueTask SetPermissionsAsync(OAuthApplicationEntity application, ImmutableArray<string> permissions, CancellationToken cancellationToken) =>
        Set(application, a => a.Permissions = OpenIddictJson.Array(permissions));

    public ValueTask SetPostLogoutRedirectUrisAsync(OAuthApplicationEntity application, ImmutableArray<string> uris, CancellationToken cancellationToken) =>
        Set(application, a => a.PostLogoutRedirectUris = OpenIddictJson.Array(uris));

    public ValueTask SetRedirectUrisAsync(OAuthApplicationEntity application, ImmutableArray<string> uris, CancellationToken cancellationToken) =>
        Set(application, a => a.RedirectUris = OpenIddictJson.Array(uris));

    public ValueTask SetRequirementsAsync(OAuthApplicationEntity application, ImmutableArray<string> requirements, CancellationToken cancellationToken) =>
        Set(application, a => a.Requirements = OpenIddictJson.Array(requirements));

    public ValueTask SetSettingsAsync(OAuthApplicationEntity application, ImmutableDictionary<string, string> settings, CancellationToken cancellationToken) =>
        Set(application, a => a.Settings = OpenIddictJson.StringMap(settings));

    public ValueTask SetPropertiesAsync(OAuthApplicationEntity application, ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken) =>
        Set(application, a => a.Properties = OpenIddictJson.Map(properties));

    /// <summary>
    /// A null set clears the column; otherwise the set is serialized with System.Text.Json
    /// defaults, and GetJsonWebKeySetAsync later parses that text back.
    /// </summary>
    public ValueTask SetJsonWebKeySetAsync(OAuthApplicationEntity application, JsonWebKeySet? set, CancellationToken cancellationToken) =>
        Set(application, a => a.JsonWebKeySet = set is null ? null : JsonSerializer.Serialize(set));

    /// <summary>
    /// Loads every row and parses each one's PostLogoutRedirectUris JSON, keeping applications that
    /// list the URI exactly; the ordinal comparison is case-sensitive, so a URI that differs only
    /// in letter case does not match.
    /// </summary>
    public IAsyncEnumerable<OAuthApplicationEntity> FindByPostLogoutRedirectUriAsync(string uri, CancellationToken cancellationToken) =>
        All().Where(a => OpenIddictJson.ReadArray(a.PostLogoutRedirectUris).Contains(uri, StringComparer.Ordinal)).ToAsyncEnumerable();

    /// <summary>
    /// Same full scan, over RedirectUris, so the cost of a lookup grows with the number of stored
    /// applications.
    /// </summary>
    public IAsyncEnumerable<OAuthApplicationEntity> FindByRedirectUriAsync(string uri, CancellationToken cancellationToken) =>
        All().Where(a => OpenIddictJson.ReadArray(a.RedirectUris).Contains(uri, StringComparer.Ordinal)).ToAsyncEnumerable();

    // ---- Helpers ---------------------------------------------------------------------------

    private static ValueTask<string?> Field(OAuthApplicationEntity application, Func<OAuthApplicationEntity, string?> selector)
    {
        // Shared by the string getters: a null application throws ArgumentNullException before the
        // selector runs.
        ArgumentNullException.ThrowIfNull(application);
        return ValueTask.FromResult(selector(application));
    }

    private static ValueTask Set(OAuthApplicationEntity application, Action<OAuthApplicationEntity> mutate)
    {
        // The mutation is applied to the caller's own entity, so the caller sees the change at
        // once, but it is persisted only by a later write.
        ArgumentNullException.ThrowIfNull(application);
        mutate(application);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Materializes the entire table in one query; the LINQ, paging and URI lookups all start from
    /// this list, so each of their calls reads every row again.
    /// </summary>
    private List<OAuthApplicationEntity> All() =>
        Read((c, t) => c.Query<OAuthApplicationEntity>(
            new CommandDefinition($"SELECT {Columns} FROM OAuthApplication;", null, t)).ToList());
}
