/*
 * Registers the API-key and auth services over a throwaway SQLite database and follows one key
 * through its life. The key is created through the management service and authenticated with its
 * plaintext secret. The test then checks its expanded scopes, refuses a one-character change to
 * the secret, and refuses the secret again after revocation.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Auth;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Xunit;

namespace Dalrotix.Tests.Api;

/// <summary>
/// API keys as AddDalrotixApiKeys and AddDalrotixApiAuth register them: made by the management
/// service, stored hashed in SQLite, checked by the credential authenticator, scoped by the
/// scope authorizer.
/// </summary>
public sealed class ApiKeyAuthTests
{
    [Fact]
    public async Task A_created_key_authenticates_with_its_expanded_scopes_until_it_is_tampered_with_or_revoked()
    {
        // A temporary SQLite database; every scope gets the same session from it.
        using var database = new SqliteTestDatabase();
        var services = new ServiceCollection();
        services.AddScoped<IMainDatabaseSession>(_ => database.Session);
        // The first delegate supplies machine-1, and the authenticated principal's subject is
        // expected to be that value.
        services.AddSingleton<ILicenseContext>(new LocalLicenseContext(() => "machine-1", () => true));
        services.AddDalrotixApiKeys();
        services.AddDalrotixApiAuth(new ConfigurationBuilder().Build());
        await using var provider = services.BuildServiceProvider();
        // The management service is resolved from a scope because the database session is
        // registered as scoped; the other three services come from the root provider.
        using var scope = provider.CreateScope();

        var management = scope.ServiceProvider.GetRequiredService<IApiKeyManagementService>();
        var authenticator = provider.GetRequiredService<ICredentialAuthenticator>();
        var authorizer = provider.GetRequiredService<IScopeAuthorizer>();
        var contexts = provider.GetRequiredService<IAuthContextFactory>();

        // The key is asked for one wildcard scope and one read scope.
        var created = await management.CreateAsync(
            new ApiKeyCreateRequest("ci", ApiKeyType.Api, ["audit-data:*", "projects:read"]), default);
        Assert.StartsWith(ApiKeyFormat.Prefix, created.PlaintextSecret);

        var result = await authenticator.AuthenticateAsync(
            new AuthCredential(AuthCredentialKind.ApiKey, created.PlaintextSecret), default);
        Assert.True(result.IsAuthenticated);
        Assert.Equal("machine-1", result.Principal!.SubjectId);
        var context = contexts.Create(result.Principal);
        // "audit-data:*" expands to include audit-data read access, and "projects:read" grants
        // only project reads. Neither one grants audits or key management.
        Assert.True(authorizer.HasScope(context, AuthScopes.AuditDataRead));
        Assert.True(authorizer.HasScope(context, AuthScopes.ProjectsRead));
        Assert.False(authorizer.HasScope(context, AuthScopes.AuditsRead));
        Assert.False(authorizer.HasScope(context, AuthScopes.ApiKeysManage));

        // Swaps the last character to B if it is A and to A otherwise, so the secret always
        // differs in exactly one place.
        var tampered = created.PlaintextSecret[..^1] + (created.PlaintextSecret[^1] == 'A' ? 'B' : 'A');
        var refused = await authenticator.AuthenticateAsync(new AuthCredential(AuthCredentialKind.ApiKey, tampered), default);
        Assert.False(refused.IsAuthenticated);
        Assert.Equal("invalid_credentials", refused.ErrorCode);

        // RevokeAsync returns true for the existing key, and the secret that worked above is then
        // refused.
        Assert.True(await management.RevokeAsync(created.Summary.Id, default));
        var revoked = await authenticator.AuthenticateAsync(
            new AuthCredential(AuthCredentialKind.ApiKey, created.PlaintextSecret), default);
        Assert.False(revoked.IsAuthenticated);
    }
}
