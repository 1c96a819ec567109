using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Tracks per-host errors for external hosts reached while crawling. Once a host has collected
/// more than <see cref="MaximumExternalHostErrors"/> errors it counts as blocked, so the
/// scheduler can drop further URLs from that host instead of wasting time on it.
///
/// State is kept in a SQLite cache inside the data directory, so another audit starts with the
/// hosts that already proved unhealthy on a previous run.
/// </summary>
public sealed class BlockedExternalHostErrorRepository : IBlockedExternalHostErrorRepository, IDisposable
{
    public const string DatabaseName = "blocked_external_host_cache.db";

    /// <summary>
    /// A host is blocked once its error count exceeds this value.
    /// </summary>
    public const int MaximumExternalHostErrors = 10;

    /// <summary>
    /// This is a path relative to the data directory; the constructor builds the absolute path from
    /// dataDirectoryPath itself and does not use this property.
    /// </summary>
    public static string DatabasePath => Path.Combine("cache", DatabaseName);

    /// <summary>
    /// This is the source of truth for IsBlocked, so lookups never touch SQLite; the table only has
    /// to match it across runs.
    /// </summary>
    private readonly ConcurrentDictionary<long, BlockedHostEntry> _hosts = new();

    // SQLite connections aren't thread-safe, so every command on the shared write connection
    // must hold this lock.
    private readonly Lock _writeLock = new();

    /// <summary>
    /// It is 0 until the first Dispose call swaps it to 1.
    /// </summary>
    private int _disposeClaimed;

    private readonly SqliteConnection _writeConnection;
    /// <summary>
    /// GetBlockedHosts opens a new connection from this string on each call, and Mode=ReadOnly
    /// prevents that connection from writing.
    /// </summary>
    private readonly string _readConnectionString;

    public BlockedExternalHostErrorRepository(string dataDirectoryPath)
    {
        var cacheDirectory = Path.Combine(dataDirectoryPath, "cache");
        // SQLite can create the database file but not its folder, so the folder must exist before
        // Open; CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(cacheDirectory);

        var databaseFilePath = Path.Combine(cacheDirectory, DatabaseName);

        _readConnectionString = $"Data Source={databaseFilePath};Mode=ReadOnly";
        _writeConnection = new SqliteConnection($"Data Source={databaseFilePath}");

        _writeConnection.Open();

        using var pragma = _writeConnection.CreateCommand();
        // WAL lets the read-only connections read while this connection writes. busy_timeout makes
        // a locked database wait up to 10 seconds before a command fails.
        pragma.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;
PRAGMA page_size=4096;";
        pragma.ExecuteNonQuery();

        using var create = _writeConnection.CreateCommand();
        // BlockReason is nullable because a host below the threshold has no reason. WITHOUT ROWID
        // stores rows keyed directly by the HostHash primary key.
        create.CommandText = @"CREATE TABLE IF NOT EXISTS BlockedExternalHost (
    HostHash   INTEGER PRIMARY KEY,
    Host       TEXT    NOT NULL,
    ErrorCount INTEGER NOT NULL,
    BlockReason TEXT
) WITHOUT ROWID;";
        create.ExecuteNonQuery();

        // This has to run after CREATE TABLE so that a brand-new file simply loads nothing instead
        // of failing.
        LoadFromDatabase();
    }

    /// <summary>
    /// A stored count of 10 is not blocked and 11 is; a hash that was never recorded is not
    /// blocked.
    /// </summary>
    public bool IsBlocked(long hostHash) => _hosts.TryGetValue(hostHash, out var entry) && entry.ErrorCount > MaximumExternalHostErrors;

    public void AddError(long hostHash, string host, BlockedExternalHostReason reason)
    {
        // The first error stores count 1 with no reason. Later errors increment the count but keep
        // the original Host. Once the count passes the threshold, each call overwrites the reason
        // with its own: the 11th error sets it, and a 12th error with a different reason replaces
        // it.
        var updated = _hosts.AddOrUpdate(
            hostHash,
            _ => new BlockedHostEntry(host, 1, null),
            (_, existing) =>
            {
                var newCount = existing.ErrorCount + 1;
                return existing with
                {
                    ErrorCount = newCount,
                    Reason = newCount > MaximumExternalHostErrors ? reason.ToString() : existing.Reason,
                };
            });

        // The upsert writes the in-memory count as an absolute value rather than incrementing it
        // in SQL.
        UpsertToDatabase(hostHash, updated);
    }

    public void AddBlock(long hostHash, string host, BlockedExternalHostReason reason)
    {
        // The host goes straight to count 11 and replaces any earlier entry, including its count.
        var newEntry = new BlockedHostEntry(host, MaximumExternalHostErrors + 1, reason.ToString());

        _hosts[hostHash] = newEntry;
        UpsertToDatabase(hostHash, newEntry);
    }

    public IReadOnlyList<BlockedExternalHostEntry> GetBlockedHosts()
    {
        using var db = new SqliteConnection(_readConnectionString);
        db.Open();

        using var pragma = db.CreateCommand();
        pragma.CommandText = @"PRAGMA journal_mode=WAL;
PRAGMA busy_timeout=10000;
PRAGMA temp_store=MEMORY;";
        pragma.ExecuteNonQuery();

        using var select = db.CreateCommand();
        // This is the same strict greater-than test as IsBlocked, applied in SQL, so only
        // persisted rows past the threshold are returned.
        select.CommandText = @"SELECT HostHash, Host, ErrorCount, BlockReason
FROM BlockedExternalHost
WHERE ErrorCount > @Threshold";
        select.Parameters.AddWithValue("@Threshold", MaximumExternalHostErrors);

        var results = new List<BlockedExternalHostEntry>();

        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            var hostHash = reader.GetInt64(0);
            var host = reader.GetString(1);
            var errorCount = reader.GetInt32(2);
            var reasonText = reader.IsDBNull(3) ? null : reader.GetString(3);

            // A stored name that is not a member of the enum produces a null Reason instead of
            // throwing.
            BlockedExternalHostReason? reason = reasonText is not null
                && Enum.TryParse<BlockedExternalHostReason>(reasonText, out var parsed)
                ? parsed
                : null;

            results.Add(new BlockedExternalHostEntry(hostHash, host, errorCount, reason));
        }

        return results;
    }

    public void Clear()
    {
        // The dictionary is emptied before the table, so IsBlocked returns false for every host
        // immediately.
        _hosts.Clear();

        using (_writeLock.EnterScope())
        {
            using var delete = _writeConnection.CreateCommand();
            delete.CommandText = "DELETE FROM BlockedExternalHost";
            delete.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Checkpoints the write-ahead log and releases the write connection. Only the first call
    /// does anything.
    /// </summary>
    public void Dispose()
    {
        // Exchange returns the previous value, so only the first caller, on any thread, sees 0 and
        // continues.
        if (Interlocked.Exchange(ref _disposeClaimed, 1) == 1)
        {
            return;
        }

        using var checkpoint = _writeConnection.CreateCommand();
        // TRUNCATE copies the write-ahead log into the main database file and empties the log
        // file.
        checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        checkpoint.ExecuteNonQuery();

        _writeConnection.Close();
        _writeConnection.Dispose();
    }

    private void UpsertToDatabase(long hostHash, BlockedHostEntry entry)
    {
        // The lock is held for the whole command because the write connection is shared by every
        // caller.
        using var _ = _writeLock.EnterScope();

        using var upsert = _writeConnection.CreateCommand();
        // On conflict, Host keeps its first inserted value. COALESCE keeps the stored reason when
        // the new one is null, so a below-threshold update cannot erase it.
        upsert.CommandText = @"INSERT INTO BlockedExternalHost (HostHash, Host, ErrorCount, BlockReason)
VALUES (@HostHash, @Host, @ErrorCount, @BlockReason)
ON CONFLICT(HostHash) DO UPDATE SET
    ErrorCount = @ErrorCount,
    BlockReason = COALESCE(@BlockReason, BlockReason);";
        upsert.Parameters.AddWithValue("@HostHash", hostHash);
        upsert.Parameters.AddWithValue("@Host", entry.Host);
        upsert.Parameters.AddWithValue("@ErrorCount", entry.ErrorCount);
        upsert.Parameters.AddWithValue("@BlockReason", (object?)entry.Reason ?? DBNull.Value);
        upsert.ExecuteNonQuery();
    }

    private void LoadFromDatabase()
    {
        // The load reads through the write connection under the same lock as writes.
        using var _ = _writeLock.EnterScope();

        using var select = _writeConnection.CreateCommand();
        select.CommandText = @"SELECT HostHash, Host, ErrorCount, BlockReason
FROM BlockedExternalHost";

        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            var hostHash = reader.GetInt64(0);
            var host = reader.GetString(1);
            var errorCount = reader.GetInt32(2);
            var reasonText = reader.IsDBNull(3) ? null : reader.GetString(3);

            // The primary key allows only one row per hash, so assigning through the indexer never
            // overwrites a row read in the same load.
            _hosts[hostHash] = new BlockedHostEntry(host, errorCount, reasonText);
        }
    }

    /// <summary>
    /// Reason holds the enum's name as text, the same form stored in BlockReason; it is parsed back
    /// into the enum only in GetBlockedHosts.
    /// </summary>
    private record struct BlockedHostEntry(string Host, int ErrorCount, string? Reason);
}
