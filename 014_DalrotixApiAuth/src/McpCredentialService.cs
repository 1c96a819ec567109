using Dapper;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

using OpenIddict.Abstractions;

using System.Data;
using System.Globalization;
using System.Security.Cryptography;

using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth;

/// <summary>
/// Application logic for managing MCP OAuth credentials, each backed by an OpenIddict
/// <em>confidential client application</em> carrying the authorization-code and refresh-token grants.
/// Creation mints an opaque client identifier and a one-time plaintext secret — the secret is returned once and
/// never persisted outside OpenIddict's own hashed storage.
/// </summary>
public sealed class McpCredentialService
{
    /// <summary>
    /// The fixed prefix of every MCP client id. This is what makes MCP credentials separable from every other
    /// OpenIddict application when they are listed.
    /// </summary>
    private const string ClientIdPrefix = "sb-";

    /// <summary>Claude's fixed redirect destination, always present regardless of any custom redirect URI.</summary>
    private static readonly Uri ClaudeRedirectUri = new("https://claude.ai/api/mcp/auth_callback");

    /// <summary>ChatGPT's fixed redirect destination, always present regardless of any custom redirect URI.</summary>
    private static readonly Uri ChatGptRedirectUri = new("https://chatgpt.com/connector_platform_oauth_redirect");

    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>Initializes a new instance of the <see cref="McpCredentialService"/> class.</summary>
    /// <param name="scopeFactory">The host's DI scope factory, used to scope the database session and the application manager.</param>
    /// <exception cref="ArgumentNullException"><paramref name="scopeFactory"/> is <see langword="null"/>.</exception>
    public McpCredentialService(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    /// <summary>
    /// Mints a new opaque client identifier and a one-time plaintext secret and registers a confidential OpenIddict
    /// application limited to the five MCP read scopes and the MCP resource. The returned
    /// <see cref="McpCredentialCreated.PlaintextSecret"/> is the only place this exact value is handed out.
    /// </summary>
    /// <param name="displayName">Human-readable label chosen at mint time (a user agent name, project, or purpose).</param>
    /// <param name="customRedirectUri">An optional custom redirect destination in addition to the two fixed ones.</param>
    /// <param name="cancellationToken">The token to cancel.</param>
    /// <returns>The new credential's identity and the single moment its plaintext secret is available.</returns>
    /// <exception cref="McpCredentialConflictException">The freshly generated client identifier collided with an existing one (effectively impossible at 80 bits of entropy).</exception>
    public async Task<McpCredentialCreated> CreateAsync(string displayName, string? customRedirectUri, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        // GetHexString(20) yields 20 hex characters, i.e. 10 random bytes or 80 bits, so the id is
        // "sb-" plus 20 characters, 23 in all; the prefix must stay in step with the LIKE 'sb-%'
        // filter in ListSql or new credentials drop out of the list.
        var clientId = ClientIdPrefix + RandomNumberGenerator.GetHexString(20, lowercase: true);
        // 40 hex characters carry 160 bits; this plaintext is handed to OpenIddict and is returned
        // to the caller only from this method.
        var plaintextSecret = RandomNumberGenerator.GetHexString(40, lowercase: true);
        var descriptor = BuildDescriptor(clientId, plaintextSecret, displayName, customRedirectUri);

        // The application manager is scoped, so it has to be resolved from a scope created here;
        // the singleton-style service cannot hold one directly.
        using var scope = _scopeFactory.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();

        try
        {
            await manager.CreateAsync(descriptor, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
        {
            throw new McpCredentialConflictException("A credential with the generated client id already exists.", ex);
        }

        // Taken after the insert succeeds, so this is close to but not the same value the store
        // wrote as CreatedAt; a later ListAsync reports the stored one.
        var createdAtUtc = DateTimeOffset.UtcNow;
        return new McpCredentialCreated(
            new McpCredentialSummary(clientId, displayName, createdAtUtc, LastUsedAtUtc: null),
            plaintextSecret);
    }

    /// <summary>
    /// Lists every MCP credential (every application identified by the {@code sb-} client id prefix), ordered
    /// most-recently-created first, with its creation time and most recent token creation time.
    /// Read-only database access: one correlated sub-query against OpenIddict's own tables.
    /// </summary>
    /// <param name="cancellationToken">The token to cancel.</param>
    /// <returns>Every MCP credential's identity metadata (never any secret material).</returns>
    public Task<IReadOnlyList<McpCredentialSummary>> ListAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once up front only, because the query below runs synchronously
        // and takes no token.
        cancellationToken.ThrowIfCancellationRequested();

        using var scope = _scopeFactory.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>();
        // Buffered plus ToList materialises every row while the scope and its session are still
        // alive, since the scope is disposed when this method returns.
        var rows = database.Execute(static (connection, transaction) => connection.Query<CredentialRow>(
            new CommandDefinition(ListSql, transaction: transaction, flags: CommandFlags.Buffered)).ToList());

        // The work is already complete, so a finished task is returned rather than making the
        // method async.
        return Task.FromResult<IReadOnlyList<McpCredentialSummary>>(rows
            .Select(r => new McpCredentialSummary(r.ClientId, r.DisplayName, ParseTimestamp(r.CreatedAt), ParseTimestamp(r.LastUsed)))
            .ToList());
    }

    /// <summary>
    /// Deletes an MCP credential through OpenIddict's application manager.
    /// </summary>
    /// <param name="clientId">The credential's OpenIddict client id.</param>
    /// <param name="cancellationToken">The token to cancel.</param>
    /// <returns><see langword="true"/> when the credential was deleted; <see langword="false"/> when no such credential exists.</returns>
    public async Task<bool> DeleteAsync(string clientId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);

        using var scope = _scopeFactory.CreateScope();
        var manager = scope.ServiceProvider.GetRequiredService<IOpenIddictApplicationManager>();
        // A client id that exists but lacks the sb- prefix is still found and deleted here;
        // nothing restricts deletion to MCP credentials.
        var application = await manager.FindByClientIdAsync(clientId, cancellationToken).ConfigureAwait(false);
        if (application is null)
        {
            return false;
        }

        await manager.DeleteAsync(application, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Builds the confidential-client descriptor for a new MCP credential: authorization-code and refresh-token
    /// grants, the five MCP read scopes, the MCP resource, and the two fixed redirect URIs plus an optional custom one.
    /// </summary>
    private static OpenIddictApplicationDescriptor BuildDescriptor(string clientId, string plaintextSecret, string displayName, string? customRedirectUri)
    {
        // Confidential type makes OpenIddict require the secret at the token endpoint; explicit
        // consent means users are prompted before a code is issued.
        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = clientId,
            ClientSecret = plaintextSecret,
            ClientType = OpenIddictConstants.ClientTypes.Confidential,
            ConsentType = OpenIddictConstants.ConsentTypes.Explicit,
            DisplayName = displayName,
            RedirectUris =
            {
                ClaudeRedirectUri,
                ChatGptRedirectUri,
            },
            Permissions =
            {
                OpenIddictConstants.Permissions.Endpoints.Authorization,
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode,
                OpenIddictConstants.Permissions.GrantTypes.RefreshToken,
                OpenIddictConstants.Permissions.ResponseTypes.Code,
                OpenIddictConstants.Permissions.Prefixes.Scope + "audits:read",
                OpenIddictConstants.Permissions.Prefixes.Scope + "projects:read",
                OpenIddictConstants.Permissions.Prefixes.Scope + "audit-data:read",
                OpenIddictConstants.Permissions.Prefixes.Scope + "schedules:read",
                OpenIddictConstants.Permissions.Prefixes.Scope + "docs:read",
                "rsrc:https://mcp.dalrotix.com/mcp",
            },
        };

        // A blank custom URI is ignored; a non-empty but non-absolute one throws
        // UriFormatException from the Uri constructor, before anything is stored.
        if (!string.IsNullOrWhiteSpace(customRedirectUri))
        {
            descriptor.RedirectUris.Add(new Uri(customRedirectUri, UriKind.Absolute));
        }

        return descriptor;
    }

    private static DateTimeOffset? ParseTimestamp(string? value)
    {
        // Null, empty or whitespace columns map to null, e.g. LastUsed for a credential that has
        // never had a token; RoundtripKind keeps the stored offset or UTC marker.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Lists every MCP credential with the creation date of its most recent token. Contains no bound values.
    /// </summary>
    private const string ListSql = $"""
        SELECT a.ClientId AS {nameof(CredentialRow.ClientId)}, a.DisplayName AS {nameof(CredentialRow.DisplayName)}, a.CreatedAt AS {nameof(CredentialRow.CreatedAt)},
               (SELECT MAX(t.CreationDate) FROM OAuthToken t WHERE t.ApplicationId = a.Id) AS {nameof(CredentialRow.LastUsed)}
        FROM OAuthApplication a
        WHERE a.ClientId LIKE 'sb-%'
        ORDER BY a.CreatedAt DESC;
        """;

    /// <summary>
    /// Property names are reused via nameof as SQL column aliases, so renaming one renames the
    /// alias and Dapper's mapping together.
    /// </summary>
    private sealed class CredentialRow
    {
        public string ClientId { get; init; } = "";
        public string? DisplayName { get; init; }
        public string? CreatedAt { get; init; }
        public string? LastUsed { get; init; }
    }
}
