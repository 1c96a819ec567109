using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler.RateLimiting.Persistence;

/// <summary>
/// Reads committed crawl results from the audit database's UrlResource table.
///
/// Hashes are read and compared as SIGNED Int64 (UrlResource.UrlHash). Callers must pass the same signed
/// values as the persisted request.UriHash. Unsigned casting is not DB parity.
///
/// The class holds no mutable state of its own.
/// </summary>
public sealed class UrlResourceCommittedResultLookup
{
    // Per-statement cap, well under SQLite's historical host-parameter limit (999).
    private const int MaxHashesPerQuery = 250;

    private readonly IDatabaseSession _session;

    public UrlResourceCommittedResultLookup(IDatabaseSession session)
    {
        // The connection string is read from the session on every lookup, so the session must
        // outlive this instance.
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
    }

    /// <summary>
    /// Returns those of the supplied signed URL hashes that have a row in UrlResource. Any database
    /// failure is wrapped in a RateLimitJournalException.
    /// </summary>
    public IReadOnlySet<long> Lookup(IReadOnlyList<long> urlHashes)
    {
        ArgumentNullException.ThrowIfNull(urlHashes);

        var committed = new HashSet<long>();
        // An empty input returns an empty set without opening a connection, so callers may pass
        // empty batches freely.
        if (urlHashes.Count == 0)
        {
            return committed;
        }

        try
        {
            // A dedicated connection avoids interfering with the session's own connection state.
            using var connection = new SqliteConnection(_session.ConnectionString);
            connection.Open();

            // Chunks of 250 keep each statement's bound parameter count fixed and small; 600
            // hashes run as three queries of 250, 250 and 100.
            foreach (var chunk in urlHashes.Chunk(MaxHashesPerQuery))
            {
                // IN @Hashes with a long[] expands to a comma-separated list of bound values.
                var committedHashes = connection.Query<long>(
                    "SELECT " + "UrlHash" + " FROM UrlResource WHERE UrlHash IN @Hashes",
                    new { Hashes = chunk });

                // Only hashes that matched a row come back, so duplicates in the input collapse
                // and unknown hashes are simply absent from the result.
                committed.UnionWith(committedHashes);
            }
        }
        catch (Exception ex)
        {
            // Typed boundary exception: let the consumer pause/fault rather than guess.
            throw new RateLimitJournalException(
                "Committed-result lookup against UrlResource failed.", ex);
        }

        return committed;
    }
}
