/*
 * Keeps one RSA key pair per use, signing or encryption, in the OAuthKey table so tokens stay
 * valid across restarts. LoadOrCreate reads the PEM for the use and, if none is stored, generates
 * a 2048-bit key, inserts it and reads the row back. Both paths end in CreateKey, which imports
 * the PEM into a key whose id is the use string.
 */
using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using Microsoft.IdentityModel.Tokens;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

public static class OAuthSigningKeyProvider
{
    private const string SigningUse = "sig";
    private const string EncryptionUse = "enc";

    public static RsaSecurityKey GetSigningKey(IMainDatabaseSession session) => LoadOrCreate(session, SigningUse);

    public static RsaSecurityKey GetEncryptionKey(IMainDatabaseSession session) => LoadOrCreate(session, EncryptionUse);

    private static RsaSecurityKey LoadOrCreate(IMainDatabaseSession session, string use)
    {
        ArgumentNullException.ThrowIfNull(session);

        var existing = session.Execute((connection, transaction) => connection.QuerySingleOrDefault<string>(new CommandDefinition(
            "SELECT PrivateKeyPem FROM OAuthKey WHERE Use = @Use;",
            new { Use = use },
            transaction)));

        if (!string.IsNullOrEmpty(existing))
        {
            return CreateKey(existing, use);
        }

        var rsa = RSA.Create(2048);
        var pem = rsa.ExportPkcs8PrivateKeyPem();
        // INSERT OR IGNORE skips the row instead of failing when it breaks a table constraint, and
        // the select that follows returns the stored key, so callers get the persisted key rather
        // than the freshly generated one whenever the two differ.
        session.Execute((connection, transaction) => connection.Execute(new CommandDefinition(
            "INSERT OR IGNORE INTO OAuthKey (Id, Use, PrivateKeyPem, CreatedAtUtc) VALUES (@Id, @Use, @Pem, @CreatedAtUtc);",
            new
            {
                Id = Guid.NewGuid().ToString("N"),
                Use = use,
                Pem = pem,
                CreatedAtUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            },
            transaction)));

        // QuerySingle throws when no row or more than one row matches.
        var persisted = session.Execute((connection, transaction) => connection.QuerySingle<string>(new CommandDefinition(
            "SELECT PrivateKeyPem FROM OAuthKey WHERE Use = @Use;",
            new { Use = use },
            transaction)));

        return CreateKey(persisted, use);
    }

    private static RsaSecurityKey CreateKey(string pem, string use)
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return new RsaSecurityKey(rsa) { KeyId = use };
    }
}
