/*
 * Stores OpenIddict scope records in the OAuthScope table through Dapper, running every SQL
 * statement via Read, which gives a lambda a connection and transaction from the injected session.
 * Create, update and delete write the passed entity straight away, while the Set methods only
 * change the in-memory entity, so UpdateAsync must be called afterwards for those changes to reach
 * the table. Lookups by Id and Name and the plain count run as SQL; every other query loads all
 * rows through All and filters, pages or projects them in memory. Localized names, descriptions,
 * resources and properties are kept as serialized text and converted with OpenIddictJson on each
 * get and set.
 */
namespace Dalrotix.Api.Auth.OpenIddict;

using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.Text.Json;

using Dapper;

using global::OpenIddict.Abstractions;

using Dalrotix.WebsiteAuditor.Abstractions.Data;

/// <summary>
/// An <see cref="IOpenIddictScopeStore{TScope}"/> backed by the <c>OAuthScope</c> table.
/// </summary>
internal sealed class SqliteOAuthScopeStore(IMainDatabaseSession session) : IOpenIddictScopeStore<OAuthScopeEntity>
{
    /// <summary>
    /// Column list shared by every SELECT; Dapper maps each column to the entity property of the
    /// same name, so adding a column means changing this list, InsertSql and UpdateSql together.
    /// </summary>
    private const string Columns
        = "Id, Name, DisplayName, DisplayNames, Description, Descriptions, Resources, Properties";

    /// <summary>
    /// Dapper binds each @ parameter to the same-named property of the scope entity, so the Id
    /// written here comes from the entity and is not generated by this store.
    /// </summary>
    private const string InsertSql = """
        INSERT INTO OAuthScope (Id, Name, DisplayName, DisplayNames, Description, Descriptions, Resources, Properties)
        VALUES (@Id, @Name, @DisplayName, @DisplayNames, @Description, @Descriptions, @Resources, @Properties);
        """;

    /// <summary>
    /// Rewrites every column except Id from the entity; a scope whose Id matches no row leaves the
    /// table unchanged.
    /// </summary>
    private const string UpdateSql = """
        UPDATE OAuthScope SET
            Name = @Name, DisplayName = @DisplayName, DisplayNames = @DisplayNames, Description = @Description,
            Descriptions = @Descriptions, Resources = @Resources, Properties = @Properties
        WHERE Id = @Id;
        """;

    private readonly IMainDatabaseSession _session = session ?? throw new ArgumentNullException(nameof(session));

    // ---------------- CRUD ----------------

    public ValueTask CreateAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // The affected-row count from Execute is discarded, and the work finishes synchronously
        // before the completed ValueTask is returned.
        _ = Read(
            (c, t) => c.Execute(new CommandDefinition(InsertSql, scope, transaction: t)));
        return ValueTask.CompletedTask;
    }

    public ValueTask UpdateAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        _ = Read(
            (c, t) => c.Execute(new CommandDefinition(UpdateSql, scope, transaction: t)));
        return ValueTask.CompletedTask;
    }

    public ValueTask DeleteAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Only the Id is sent, through an anonymous object, so the entity's other fields play no
        // part in the delete.
        _ = Read(
            (c, t) => c.Execute(new CommandDefinition("DELETE FROM OAuthScope WHERE Id = @Id;", new { scope.Id }, transaction: t)));
        return ValueTask.CompletedTask;
    }

    // ---------------- Queries ----------------

    public ValueTask<OAuthScopeEntity?> FindByIdAsync(string identifier, CancellationToken cancellationToken)
        => ValueTask.FromResult(Read(
            (c, t) => c.QueryFirstOrDefault<OAuthScopeEntity>(new CommandDefinition($"SELECT {Columns} FROM OAuthScope WHERE Id = @Id;", new { Id = identifier }, transaction: t))));

    /// <summary>
    /// QueryFirstOrDefault yields null when no row has this Name; if several rows share it, the
    /// first one returned is used.
    /// </summary>
    public ValueTask<OAuthScopeEntity?> FindByNameAsync(string name, CancellationToken cancellationToken)
        => ValueTask.FromResult(Read(
            (c, t) => c.QueryFirstOrDefault<OAuthScopeEntity>(new CommandDefinition($"SELECT {Columns} FROM OAuthScope WHERE Name = @Name;", new { Name = name }, transaction: t))));

    /// <summary>
    /// Matching is ordinal and case-sensitive: with names ["openid", "Email"], a stored scope named
    /// "email" is not returned, and rows with a null Name are skipped.
    /// </summary>
    public IAsyncEnumerable<OAuthScopeEntity> FindByNamesAsync(ImmutableArray<string> names, CancellationToken cancellationToken)
        => All().Where(s => s.Name is not null && names.Contains(s.Name, StringComparer.Ordinal)).ToAsyncEnumerable();

    public IAsyncEnumerable<OAuthScopeEntity> FindByResourceAsync(string resource, CancellationToken cancellationToken)
    {
        var comparer = StringComparer.Ordinal;
        // The Resources column holds serialized text, so each row's value is parsed with ReadArray
        // on every call and compared ordinally with the requested resource.
        return All().Where(s => OpenIddictJson.ReadArray(s.Resources).Contains(resource, comparer)).ToAsyncEnumerable();
    }

    public ValueTask<long> CountAsync(CancellationToken cancellationToken)
        => ValueTask.FromResult(Read(
            (c, t) => c.ExecuteScalar<long>(new CommandDefinition("SELECT COUNT(*) FROM OAuthScope;", transaction: t))));

    /// <summary>
    /// The caller's query runs as LINQ to objects over the full list, so it counts the projected
    /// results rather than issuing SQL.
    /// </summary>
    public ValueTask<long> CountAsync<TResult>(Func<IQueryable<OAuthScopeEntity>, IQueryable<TResult>> query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return ValueTask.FromResult(query.Invoke(All().AsQueryable()).LongCount());
    }

    public ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<OAuthScopeEntity>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // FirstOrDefault gives the default of TResult, null for reference types, when the query
        // yields nothing.
        return ValueTask.FromResult(query.Invoke(All().AsQueryable(), state).FirstOrDefault());
    }

    /// <summary>
    /// Paging happens in memory after all rows load: offset 20 and count 10 give list items 21 to
    /// 30, and null values mean start at 0 and take everything. The SELECT in All has no ORDER BY,
    /// so positions follow the order the database returns.
    /// </summary>
    public IAsyncEnumerable<OAuthScopeEntity> ListAsync(int? count, int? offset, CancellationToken cancellationToken)
        => All().Skip(offset ?? 0).Take(count ?? int.MaxValue).ToAsyncEnumerable();

    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<OAuthScopeEntity>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        return query.Invoke(All().AsQueryable(), state).ToAsyncEnumerable();
    }

    // ---------------- Instantiate / Get* ----------------

    public ValueTask<OAuthScopeEntity> InstantiateAsync(CancellationToken cancellationToken)
        => ValueTask.FromResult(new OAuthScopeEntity());

    /// <summary>
    /// Field only checks the scope for null and returns the selected property; it never queries the
    /// table.
    /// </summary>
    public ValueTask<string?> GetIdAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
        => Field(scope, s => s.Id);

    public ValueTask<string?> GetNameAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
        => Field(scope, s => s.Name);

    public ValueTask<string?> GetDisplayNameAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
        => Field(scope, s => s.DisplayName);

    public ValueTask<string?> GetDescriptionAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
        => Field(scope, s => s.Description);

    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // ReadCulture turns the stored DisplayNames text into a culture-keyed dictionary on each
        // call.
        return ValueTask.FromResult(OpenIddictJson.ReadCulture(scope.DisplayNames));
    }

    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDescriptionsAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return ValueTask.FromResult(OpenIddictJson.ReadCulture(scope.Descriptions));
    }

    public ValueTask<ImmutableArray<string>> GetResourcesAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return ValueTask.FromResult(OpenIddictJson.ReadArray(scope.Resources));
    }

    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(OAuthScopeEntity scope, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return ValueTask.FromResult(OpenIddictJson.ReadMap(scope.Properties));
    }

    // ---------------- Set* (mutate the instance; the manager persists via Update*) ----------------

    public ValueTask SetNameAsync(OAuthScopeEntity scope, string? name, CancellationToken cancellationToken)
        => Set(scope, s => s.Name = name);

    public ValueTask SetDisplayNameAsync(OAuthScopeEntity scope, string? name, CancellationToken cancellationToken)
        => Set(scope, s => s.DisplayName = name);

    public ValueTask SetDescriptionAsync(OAuthScopeEntity scope, string? description, CancellationToken cancellationToken)
        => Set(scope, s => s.Description = description);

    /// <summary>
    /// The dictionary is serialized to text with OpenIddictJson.Culture so it fits one column,
    /// matching ReadCulture in the getters.
    /// </summary>
    public ValueTask SetDisplayNamesAsync(OAuthScopeEntity scope, ImmutableDictionary<CultureInfo, string> names, CancellationToken cancellationToken)
        => Set(scope, s => s.DisplayNames = OpenIddictJson.Culture(names));

    public ValueTask SetDescriptionsAsync(OAuthScopeEntity scope, ImmutableDictionary<CultureInfo, string> descriptions, CancellationToken cancellationToken)
        => Set(scope, s => s.Descriptions = OpenIddictJson.Culture(descriptions));

    public ValueTask SetResourcesAsync(OAuthScopeEntity scope, ImmutableArray<string> resources, CancellationToken cancellationToken)
        => Set(scope, s => s.Resources = OpenIddictJson.Array(resources));

    public ValueTask SetPropertiesAsync(OAuthScopeEntity scope, ImmutableDictionary<string, JsonElement> properties, CancellationToken cancellationToken)
        => Set(scope, s => s.Properties = OpenIddictJson.Map(properties));

    private static ValueTask<string?> Field(OAuthScopeEntity scope, Func<OAuthScopeEntity, string?> selector)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return ValueTask.FromResult(selector(scope));
    }

    /// <summary>
    /// Throws before mutating if scope is null; mutate runs on the caller's instance, so the change
    /// is visible to whoever holds that entity.
    /// </summary>
    private static ValueTask Set(OAuthScopeEntity scope, Action<OAuthScopeEntity> mutate)
    {
        ArgumentNullException.ThrowIfNull(scope);
        mutate(scope);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Materializes the whole table into a list inside one Read call, so all later filtering runs
    /// on that list after the session work has returned.
    /// </summary>
    private List<OAuthScopeEntity> All()
        => this.Read((c, t) => c.Query<OAuthScopeEntity>(new CommandDefinition($"SELECT {Columns} FROM OAuthScope;", transaction: t)).ToList());

    /// <summary>
    /// Funnels every database call through the session's Execute; the lambda receives the
    /// connection and transaction that each Dapper CommandDefinition is given.
    /// </summary>
    private T Read<T>(Func<IDbConnection, IDbTransaction, T> work) => _session.Execute(work);
}
