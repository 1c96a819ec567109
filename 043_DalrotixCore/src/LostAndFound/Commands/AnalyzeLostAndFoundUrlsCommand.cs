/*
 * Compares the current crawl's URLs with a previous crawl's and writes one row per URL hash into
 * the LostAndFoundUrl table of a separate database. Execute attaches that database as laf and the
 * previous crawl database as prev. Inside one transaction it loads every previous hash into a set,
 * then inserts the current URLs in Id windows while removing their hashes from that set. Whatever
 * hashes remain are then inserted as URLs absent from the current crawl. Because that set is
 * shared and mutated, classification must run before the missing-URL step. Cancellation rolls back
 * quietly; other failures roll back and rethrow.
 */
namespace Dalrotix.Core.LostAndFound.Commands;

using System.Data;
using Dapper;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

public sealed class AnalyzeLostAndFoundUrlsCommand : ProcessDatabaseCommand
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly string _lostAndFoundDbPath;
    /// <summary>
    /// Dereferenced with ! when attaching and in every insert, so Execute needs a non-null previous
    /// crawl even though the constructor accepts null.
    /// </summary>
    private readonly WebsiteAuditCrawl? _previousWebsiteAuditCrawl;

    public AnalyzeLostAndFoundUrlsCommand(
        WebsiteAuditCrawl websiteAuditCrawl,
        string lostAndFoundDbPath,
        WebsiteAuditCrawl? previousWebsiteAuditCrawl,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl ?? throw new ArgumentNullException(nameof(websiteAuditCrawl));
        _lostAndFoundDbPath = lostAndFoundDbPath ?? throw new ArgumentNullException(nameof(lostAndFoundDbPath));
        _previousWebsiteAuditCrawl = previousWebsiteAuditCrawl;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        var stopwatch = ValueStopwatch.StartNew();

        try
        {
            Logger.Information("Starting Lost and Found URL analysis for crawl {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);

            databaseSession.ExecuteWithAttach(connection =>
            {
                // Attaching happens before the transaction begins because SQLite rejects ATTACH
                // while a transaction is open.
                AttachDatabases(connection);
                IDbTransaction? transaction = null;

                try
                {
                    // Every insert below is enlisted in this transaction, so the laf table only
                    // changes if all three steps finish.
                    transaction = connection.BeginTransaction();

                    SendMessage("Loading previous crawl URLs", 10, 100);
                    var previousUrlHashes = LoadPreviousUrlHashes(connection);
                    Logger.Information("Loaded {Count} URLs from previous crawl", previousUrlHashes.Count);
                    ThrowIfCancellationRequested();

                    SendMessage("Classifying current URLs", 30, 100);
                    // Besides inserting rows, this removes every current-crawl hash from
                    // previousUrlHashes, which the next step depends on.
                    var currentProcessed = ClassifyCurrentUrls(connection, transaction, previousUrlHashes);
                    Logger.Information("Classified {Count} current URLs", currentProcessed);
                    ThrowIfCancellationRequested();

                    SendMessage("Identifying missing URLs", 60, 100);
                    // By now the set holds only previous hashes that the current crawl never
                    // produced.
                    var missingCount = InsertMissingUrls(connection, transaction, previousUrlHashes);
                    Logger.Information("Found {Count} missing URLs", missingCount);
                    ThrowIfCancellationRequested();

                    SendMessage("URL classification complete", 100, 100);

                    var elapsed = stopwatch.GetElapsedTime();
                    Logger.Information(
                        "Lost and Found URL analysis completed in {ElapsedMs}ms for {WebsiteAuditCrawlId}",
                        elapsed.TotalMilliseconds,
                        _websiteAuditCrawl.Id);

                    // Committing last means a cancellation or error at any earlier step leaves
                    // laf.LostAndFoundUrl untouched.
                    transaction.Commit();
                }
                catch (OperationCanceledException) when (CancellationToken.IsCancellationRequested)
                {
                    // Only swallowed when this command's own token was cancelled; an
                    // OperationCanceledException from anywhere else falls to the general handler
                    // and is rethrown.
                    transaction?.Rollback();
                    Logger.Information("Lost and Found URL analysis stopped for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                }
                catch (Exception ex)
                {
                    transaction?.Rollback();
                    Logger.Error(ex, "Error during Lost and Found URL analysis for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                    throw;
                }
                finally
                {
                    transaction?.Dispose();
                    // Runs after the transaction is disposed, since SQLite will not detach a
                    // database inside an open transaction.
                    DetachDatabases(connection);
                }
            });
        }
        catch (Exception ex)
        {
            // Tags any failure, including those from ExecuteWithAttach itself, with the crawl id
            // before rethrowing it unchanged.
            ex.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawl.Id;
            throw;
        }
    }

    private void AttachDatabases(IDbConnection connection)
    {
        connection.Execute(
            "ATTACH DATABASE @Path AS laf",
            new { Path = _lostAndFoundDbPath });

        connection.Execute(
            "ATTACH DATABASE @Path AS prev",
            new { Path = _previousWebsiteAuditCrawl!.DatabasePath });
    }

    private static void DetachDatabases(IDbConnection connection)
    {
        connection.Execute("DETACH DATABASE laf");
        connection.Execute("DETACH DATABASE prev");
    }

    private HashSet<long> LoadPreviousUrlHashes(IDbConnection connection)
    {
        Logger.Information("Loading previous URL hashes into memory");

        // The HashSet collapses duplicate hashes, so each previous hash is held once however many
        // rows share it.
        var hashes = new HashSet<long>();
        var allHashes = connection.Query<long>("SELECT UrlHash FROM prev.UrlResource");

        foreach (var hash in allHashes)
        {
            hashes.Add(hash);
            ThrowIfCancellationRequested();
        }

        return hashes;
    }

    private int ClassifyCurrentUrls(
        IDbConnection connection,
        IDbTransaction transaction,
        HashSet<long> previousUrlHashes)
    {
        Logger.Information("Classifying current URLs");

        var processed = 0;
        // COALESCE turns an empty table's NULL minimum and maximum into 0, which the check below
        // reads as "no URLs".
        var (minId, maxId) = connection.QuerySingle<(int MinId, int MaxId)>(
            "SELECT COALESCE(MIN(Id), 0), COALESCE(MAX(Id), 0) FROM main.UrlResource");

        if (minId == 0 && maxId == 0)
        {
            Logger.Warning("No URLs found in current crawl for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
            return 0;
        }

        // Checked once so every window uses the same SQL variant.
        var hintsTableExists = DoesPreviousUrlHintsTableExist(connection);

        var currentId = minId;
        while (currentId <= maxId)
        {
            ThrowIfCancellationRequested();
            // Windows are half-open: with minId 1 and maxId 25000 they are [1,10001),
            // [10001,20001) and [20001,30001).
            var endId = currentId + 10000;

            // Each current hash gets state 0 when it is found in prev.UrlResource and 2 otherwise.
            // INSERT OR IGNORE drops rows that would break a constraint on the laf table, and the
            // NULL variant is used when previous hints are unavailable.
            var insertSql = hintsTableExists
                ? @"INSERT OR IGNORE INTO laf.LostAndFoundUrl (
    UriHash,
    CurrentWebsiteAuditCrawlId,
    PreviousWebsiteAuditCrawlId,
    LostAndFoundState,
    PreviousTriggeredHints,
    CurrentTriggeredHints
)
SELECT DISTINCT
    curr.UrlHash,
    @CurrentCrawlId,
    @PreviousCrawlId,
    CASE
        WHEN prev.UrlHash IS NOT NULL THEN 0
        ELSE 2
    END,
    ph.Hints,
    ch.Hints
FROM main.UrlResource curr
LEFT JOIN prev.UrlResource prev ON prev.UrlHash = curr.UrlHash
LEFT JOIN prev.UrlHints ph ON ph.UrlHash = curr.UrlHash
LEFT JOIN main.UrlHints ch ON ch.UrlHash = curr.UrlHash
WHERE curr.Id >= @StartId AND curr.Id < @EndId"
                : @"INSERT OR IGNORE INTO laf.LostAndFoundUrl (
    UriHash,
    CurrentWebsiteAuditCrawlId,
    PreviousWebsiteAuditCrawlId,
    LostAndFoundState,
    PreviousTriggeredHints,
    CurrentTriggeredHints
)
SELECT DISTINCT
    curr.UrlHash,
    @CurrentCrawlId,
    @PreviousCrawlId,
    CASE
        WHEN prev.UrlHash IS NOT NULL THEN 0
        ELSE 2
    END,
    NULL,
    ch.Hints
FROM main.UrlResource curr
LEFT JOIN prev.UrlResource prev ON prev.UrlHash = curr.UrlHash
LEFT JOIN main.UrlHints ch ON ch.UrlHash = curr.UrlHash
WHERE curr.Id >= @StartId AND curr.Id < @EndId";

            var inserted = connection.Execute(
                insertSql,
                new
                {
                    CurrentCrawlId = _websiteAuditCrawl.Id,
                    PreviousCrawlId = _previousWebsiteAuditCrawl!.Id,
                    StartId = currentId,
                    EndId = endId
                },
                transaction);

            // Re-reads the same window's hashes and removes them from the set whether or not their
            // insert was ignored.
            var urlHashes = connection.Query<long>(
                "SELECT UrlHash FROM main.UrlResource WHERE Id >= @StartId AND Id < @EndId",
                new { StartId = currentId, EndId = endId });
            foreach (var hash in urlHashes)
            {
                previousUrlHashes.Remove(hash);
            }

            // Counts inserted rows, so ignored rows are not included in the returned total.
            processed += inserted;
            currentId = endId;

            // Example: minId 1, maxId 25000, first window ends at 10001, giving 10001 / 25000 * 50
            // + 30 ≈ 50.
            var progressPercent = ((double)currentId / maxId) * 50 + 30;
            SendMessage($"Classified {processed:N0} URLs", (int)progressPercent, maxId - minId);
        }

        return processed;
    }

    /// <summary>
    /// Returns true only when prev.UrlHints exists and has rows. An existing but empty table gives
    /// false, and a missing table makes the count query throw, which the catch turns into false.
    /// </summary>
    private bool DoesPreviousUrlHintsTableExist(IDbConnection connection)
    {
        try
        {
            var tableExists = connection.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM prev.sqlite_master WHERE type='table' AND name='UrlHints'") > 0;

            if (!tableExists)
            {
                Logger.Warning(
                    "UrlHints table does not exist in previous audit database for {WebsiteAuditCrawlId} / {PreviousWebsiteAuditCrawlId}. " +
                    "Missing URLs will not have hint data. This is expected for audits created before the Lost and Found feature.",
                    _websiteAuditCrawl.Id,
                    _previousWebsiteAuditCrawl?.Id);
            }

            return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM prev.UrlHints") > 0;
        }
        catch (Exception ex)
        {
            Logger.Warning(
                ex,
                "Error checking for UrlHints table in previous database for {WebsiteAuditCrawlId} / {PreviousWebsiteAuditCrawlId}. Assuming table does not exist.",
                _websiteAuditCrawl.Id,
                _previousWebsiteAuditCrawl?.Id);
            return false;
        }
    }

    private int InsertMissingUrls(
        IDbConnection connection,
        IDbTransaction transaction,
        HashSet<long> previousUrlHashes)
    {
        Logger.Information("Inserting missing URLs (count: {Count})", previousUrlHashes.Count);

        // An empty set means every previous URL was seen again, so nothing is inserted.
        if (previousUrlHashes.Count == 0)
        {
            return 0;
        }

        // Evaluated again here rather than passed in from the classification step.
        var hintsTableExists = DoesPreviousUrlHintsTableExist(connection);

        var hashesList = previousUrlHashes.ToList();
        var inserted = 0;

        // Works in batches of 1000 hashes; 2500 missing hashes give batches of 1000, 1000 and 500.
        for (var i = 0; i < hashesList.Count; i += 1000)
        {
            ThrowIfCancellationRequested();
            var batch = hashesList.Skip(i).Take(1000).ToList();

            // The temp table is created on first use and emptied below, so each batch sees only
            // its own hashes.
            connection.Execute(
                "CREATE TEMP TABLE IF NOT EXISTS temp_missing_hashes (UrlHash INTEGER PRIMARY KEY)",
                transaction: transaction);

            connection.Execute(
                "DELETE FROM temp_missing_hashes",
                transaction: transaction);

            // One INSERT per hash. The hashes come from a set and are unique, so the UrlHash
            // primary key is not violated.
            foreach (var hash in batch)
            {
                connection.Execute(
                    "INSERT INTO temp_missing_hashes (UrlHash) VALUES (@Hash)",
                    new { Hash = hash },
                    transaction);
            }

            // Missing hashes get state 4 and NULL current hints, and their URL details are copied
            // from prev.UrlResource. GROUP BY keeps one row per hash even when a join matches
            // several rows.
            var insertSql = hintsTableExists
                ? @"INSERT INTO laf.LostAndFoundUrl (
    UriHash,
    CurrentWebsiteAuditCrawlId,
    PreviousWebsiteAuditCrawlId,
    LostAndFoundState,
    PreviousTriggeredHints,
    CurrentTriggeredHints,
    Url,
    CrawlStatus,
    HttpStatus,
    IndexableStatus,
    CrawlSource,
    UrlSource,
    InternalFollowedInlinkUrlPercentile
)
SELECT
    tmh.UrlHash,
    @CurrentCrawlId,
    @PreviousCrawlId,
    4,
    ph.Hints,
    NULL,
    prev_url.Url,
    prev_url.CrawlStatus,
    prev_url.HttpStatus,
    prev_url.IndexableStatus,
    prev_url.CrawlSource,
    prev_url.UrlSource,
    prev_url.InternalFollowedInlinkUrlPercentile
FROM temp_missing_hashes tmh
LEFT JOIN prev.UrlHints ph ON ph.UrlHash = tmh.UrlHash
LEFT JOIN prev.UrlResource prev_url ON prev_url.UrlHash = tmh.UrlHash
GROUP BY tmh.UrlHash"
                : @"INSERT INTO laf.LostAndFoundUrl (
    UriHash,
    CurrentWebsiteAuditCrawlId,
    PreviousWebsiteAuditCrawlId,
    LostAndFoundState,
    PreviousTriggeredHints,
    CurrentTriggeredHints,
    Url,
    CrawlStatus,
    HttpStatus,
    IndexableStatus,
    CrawlSource,
    UrlSource,
    InternalFollowedInlinkUrlPercentile
)
SELECT
    tmh.UrlHash,
    @CurrentCrawlId,
    @PreviousCrawlId,
    4,
    NULL,
    NULL,
    prev_url.Url,
    prev_url.CrawlStatus,
    prev_url.HttpStatus,
    prev_url.IndexableStatus,
    prev_url.CrawlSource,
    prev_url.UrlSource,
    prev_url.InternalFollowedInlinkUrlPercentile
FROM temp_missing_hashes tmh
LEFT JOIN prev.UrlResource prev_url ON prev_url.UrlHash = tmh.UrlHash
GROUP BY tmh.UrlHash";

            var batchInserted = connection.Execute(
                insertSql,
                new
                {
                    CurrentCrawlId = _websiteAuditCrawl.Id,
                    PreviousCrawlId = _previousWebsiteAuditCrawl!.Id
                },
                transaction);

            inserted += batchInserted;

            // Example: 2500 hashes, first batch inserts 1000, giving 1000 / 2500 * 20 + 80 = 88.
            var progressPercent = ((inserted / (double)hashesList.Count) * 20) + 80;
            SendMessage($"Inserted {inserted:N0} missing URLs", (int)progressPercent, hashesList.Count);
        }

        // Removes the scratch table once all batches are written.
        connection.Execute("DROP TABLE IF EXISTS temp_missing_hashes", transaction: transaction);

        return inserted;
    }
}
