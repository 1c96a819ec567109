/*
 * Deletes dynamically registered OAuth clients, those whose client id starts with dcr-, created
 * before a cutoff, and reports how many rows were removed. Rows without CreatedAt are kept.
 */
using System.Globalization;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

internal sealed class SqliteDynamicClientPruner : IDynamicClientPruner
{
    private const string Prefix = "dcr-%";
    private readonly IMainDatabaseSession _session;

    public SqliteDynamicClientPruner(IMainDatabaseSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public Task<int> PruneOlderThanAsync(DateTimeOffset createdBeforeUtc, CancellationToken cancellationToken)
    {
        // CreatedAt is compared as text, so the ordering matches time order only for values stored
        // in this same round-trip UTC format.
        var cutoff = createdBeforeUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

        return Task.FromResult(_session.Execute((connection, transaction) => connection.Execute(new CommandDefinition(
            """
            DELETE FROM OAuthApplication
            WHERE ClientId LIKE @Prefix AND CreatedAt IS NOT NULL AND CreatedAt < @Cutoff;
            """,
            new
            {
                Prefix,
                Cutoff = cutoff,
            },
            transaction))));
    }
}
