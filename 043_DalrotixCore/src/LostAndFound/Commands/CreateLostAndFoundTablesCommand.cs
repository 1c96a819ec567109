/*
 * Creates the LostAndFoundUrl and LostAndFoundHintAggregate tables, with their indexes, in one
 * transaction on the given Lost and Found connection, then refreshes planner statistics with
 * ANALYZE. Every statement uses IF NOT EXISTS, so running it on a database that already has the
 * schema leaves that schema unchanged. Any failure rolls back and rethrows.
 */
namespace Dalrotix.Core.LostAndFound.Commands;

using Dapper;
using Microsoft.Data.Sqlite;

public sealed class CreateLostAndFoundTablesCommand
{
    public static void Execute(SqliteConnection lafConnection)
    {
        // With deferred set to true, SQLite takes the write lock at the first write statement
        // rather than at BEGIN.
        using var transaction = lafConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted, deferred: true);

        try
        {
            CreateLostAndFoundUrlTable(lafConnection, transaction);
            CreateLostAndFoundUrlIndexes(lafConnection, transaction);
            CreateLostAndFoundHintAggregateTable(lafConnection, transaction);

            // analysis_limit caps how many rows ANALYZE samples per index at roughly 1000, and it
            // is set first so it applies to the ANALYZE that follows.
            lafConnection.Execute("PRAGMA analysis_limit=1000;", transaction: transaction);
            lafConnection.Execute("ANALYZE;", transaction: transaction);

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    private static void CreateLostAndFoundUrlTable(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        // Holds one row per URL hash per current crawl. The composite key is what INSERT OR IGNORE
        // in the analysis relies on, and WITHOUT ROWID stores rows in key order. Url and the
        // columns after it are filled by the missing-URL insert.
        connection.Execute(@"CREATE TABLE IF NOT EXISTS LostAndFoundUrl (
    UriHash INTEGER NOT NULL,
    CurrentWebsiteAuditCrawlId INTEGER NOT NULL,
    PreviousWebsiteAuditCrawlId INTEGER NOT NULL,
    LostAndFoundState TINYINT NOT NULL,
    PreviousTriggeredHints BLOB,
    CurrentTriggeredHints BLOB,
    Url TEXT NULL,
    CrawlStatus TINYINT NULL,
    HttpStatus INTEGER NULL,
    IndexableStatus TINYINT NULL,
    CrawlSource TINYINT NULL,
    UrlSource TINYINT NULL,
    InternalFollowedInlinkUrlPercentile INTEGER NULL,
    PRIMARY KEY (UriHash, CurrentWebsiteAuditCrawlId)
) WITHOUT ROWID;",
            transaction: transaction);
    }

    private static void CreateLostAndFoundUrlIndexes(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        // Lets a query read one current crawl's rows for a given LostAndFoundState through an
        // index instead of scanning the table.
        connection.Execute(@"CREATE INDEX IF NOT EXISTS idx_LostAndFoundUrl_state
    ON LostAndFoundUrl(CurrentWebsiteAuditCrawlId, LostAndFoundState);",
            transaction: transaction);

        connection.Execute(@"CREATE INDEX IF NOT EXISTS idx_LostAndFoundUrl_previous
    ON LostAndFoundUrl(PreviousWebsiteAuditCrawlId);",
            transaction: transaction);

        connection.Execute(@"CREATE INDEX IF NOT EXISTS idx_LostAndFoundUrl_url
    ON LostAndFoundUrl(Url);",
            transaction: transaction);
    }

    private static void CreateLostAndFoundHintAggregateTable(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        // Holds one row per crawl and hint id. The counters default to 0, so a row can be inserted
        // without supplying them.
        connection.Execute(@"CREATE TABLE IF NOT EXISTS LostAndFoundHintAggregate (
    WebsiteAuditCrawlId INTEGER NOT NULL,
    HintId TEXT NOT NULL,
    HintIndex INTEGER NOT NULL,
    RemainedCount INTEGER NOT NULL DEFAULT 0,
    AddedCount INTEGER NOT NULL DEFAULT 0,
    NewCount INTEGER NOT NULL DEFAULT 0,
    RemovedCount INTEGER NOT NULL DEFAULT 0,
    MissingCount INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (WebsiteAuditCrawlId, HintId)
) WITHOUT ROWID;",
            transaction: transaction);

        connection.Execute(@"CREATE INDEX IF NOT EXISTS idx_laf_aggregate_crawl
    ON LostAndFoundHintAggregate(WebsiteAuditCrawlId);",
            transaction: transaction);

        connection.Execute(@"CREATE INDEX IF NOT EXISTS idx_laf_aggregate_counts
    ON LostAndFoundHintAggregate(WebsiteAuditCrawlId, RemainedCount, AddedCount, NewCount, RemovedCount, MissingCount);",
            transaction: transaction);
    }
}
