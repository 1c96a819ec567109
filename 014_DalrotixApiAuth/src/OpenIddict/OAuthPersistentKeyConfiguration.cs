/*
 * Supplies the OpenIddict server options with one RSA signing key and one RSA encryption key that
 * survive restarts because they are stored in the main database. Configure runs when the server
 * options are built, opens its own service scope to get a database session, migrates it, and asks
 * OAuthSigningKeyProvider to load or create each key.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenIddict.Server;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

public sealed class OAuthPersistentKeyConfiguration : IConfigureOptions<OpenIddictServerOptions>
{
    private readonly IServiceScopeFactory _scopeFactory;

    public OAuthPersistentKeyConfiguration(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    public void Configure(OpenIddictServerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        using var scope = _scopeFactory.CreateScope();
        var session = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>();
        // Migration must come before the key lookups, since they read and write the OAuthKey
        // table.
        session.Migrate();

        var signingKey = OAuthSigningKeyProvider.GetSigningKey(session);
        var encryptionKey = OAuthSigningKeyProvider.GetEncryptionKey(session);
        // Tokens are signed with the stored signing key using RSA with SHA-256.
        options.SigningCredentials.Add(new Microsoft.IdentityModel.Tokens.SigningCredentials(signingKey, Microsoft.IdentityModel.Tokens.SecurityAlgorithms.RsaSha256));
        // Encryption wraps content keys with RSA-OAEP and protects content with AES-256-CBC plus
        // HMAC-SHA-512.
        options.EncryptionCredentials.Add(new Microsoft.IdentityModel.Tokens.EncryptingCredentials(
            encryptionKey,
            Microsoft.IdentityModel.Tokens.SecurityAlgorithms.RsaOAEP,
            Microsoft.IdentityModel.Tokens.SecurityAlgorithms.Aes256CbcHmacSha512));
    }
}
