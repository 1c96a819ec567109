/*
 * Copies one SQLite database file into another through the SQLite online backup API, 1000 pages
 * per step, with a 250 ms pause between steps. Progress, completion and errors are reported
 * through the public callbacks. The constructor checks the options and the source file, then
 * initialises the SQLitePCL provider. Backup runs synchronously on the calling thread and does not
 * throw: exceptions are logged and SQLite error codes go to Error.
 */
using Serilog;
using SQLitePCL;

namespace Dalrotix.Core.Data;

/// <summary>
/// Backs up one SQLite database file to another via the SQLite backup API.
/// </summary>
public sealed class SqliteBackup
{
    const int NumberOfPagesToBackupEachIteration = 1000;
    readonly SqliteBackupOptions _options;

    /// <summary>
    /// Refreshed from the backup handle after every step and passed to Progress.
    /// </summary>
    int _totalPages;
    int _remainingPages;
    int _completed;

    public Action<int, int, int>? Progress;  // onPageCallback(RemainingPages, TotalPages, PercentageCompleted)
    public Action<double>? Finished;         // onFinishCallback(TotalMilliseconds)
    public Action<string>? Error;            // called with additional error details

    public SqliteBackup(SqliteBackupOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));

        // File.Exists is false for a null path, so a missing SourceDatabasePath also throws here.
        // The destination path is not checked.
        if (!File.Exists(_options.SourceDatabasePath))
        {
            throw new FileNotFoundException("The specified database file to backup does not exist.", _options.SourceDatabasePath);
        }

        Batteries_V2.Init();
    }

    public void Backup()
    {
        try
        {
            var backupTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();

            var rc = raw.sqlite3_open(_options.SourceDatabasePath, out sqlite3 source);
            if (IsOkResultCode(rc))
            {
                rc = raw.sqlite3_open(_options.DestinationDatabasePath, out sqlite3 destination);
                if (IsOkResultCode(rc))
                {
                    var backup = raw.sqlite3_backup_init(destination, "main", source, "main");
                    if (backup != null)
                    {
                        do
                        {
                            rc = raw.sqlite3_backup_step(backup, NumberOfPagesToBackupEachIteration);

                            _totalPages = raw.sqlite3_backup_pagecount(backup);
                            _remainingPages = raw.sqlite3_backup_remaining(backup);
                            // The share of pages copied, rounded half away from zero. For example,
                            // 4000 total pages with 1000 remaining give 75.
                            _completed = (int)Math.Round(100d * ((_totalPages - _remainingPages) / (double)_totalPages), 0, MidpointRounding.AwayFromZero);

                            Progress?.Invoke(_remainingPages, _totalPages, _completed);

                            // OK means pages remain, and BUSY or LOCKED mean the database is in
                            // use. Each of these blocks the thread for 250 ms before the next
                            // step, and DONE ends the loop.
                            if (rc == raw.SQLITE_OK || rc == raw.SQLITE_BUSY || rc == raw.SQLITE_LOCKED)
                            {
                                Task.Delay(250).Wait();
                            }

                        } while (rc == raw.SQLITE_OK || rc == raw.SQLITE_BUSY || rc == raw.SQLITE_LOCKED);

                        if (IsOkResultCode(rc))
                        {
                            raw.sqlite3_backup_finish(backup);
                        }
                    }

                    // Reads the destination connection's last error code. Here and after closing
                    // source, IsOkResultCode only reports a failure through Error, and its result
                    // is ignored.
                    rc = raw.sqlite3_errcode(destination);
                    IsOkResultCode(rc, destination);

                    raw.sqlite3_close(destination);
                }
            }

            rc = raw.sqlite3_close(source);
            IsOkResultCode(rc, source);

            var duration = System.Diagnostics.Stopwatch.GetElapsedTime(backupTimestamp);

            // Not reached when an exception is caught below, so Finished does not fire after a
            // thrown failure.
            Finished?.Invoke(duration.TotalMilliseconds);

            _options.Logger?.Information("Sqlite backup took {ElapsedMs}ms", (long)duration.TotalMilliseconds);
        }
        catch (Exception e)
        {
            _options.Logger?.Error(e, "Sqlite backup failed");
        }
    }

    /// <summary>
    /// Treats OK, BUSY and DONE as success. Any other code returns false and, when Error is set,
    /// reports the code, adding the connection's error message when db is given.
    /// </summary>
    bool IsOkResultCode(int rc, sqlite3? db = null)
    {
        if (rc == raw.SQLITE_OK || rc == raw.SQLITE_BUSY || rc == raw.SQLITE_DONE)
        {
            return true;
        }

        if (Error == null)
        {
            return false;
        }

        if (db == null)
        {
            Error($"Sqlite backup failed. Error code: {rc}");
        }
        else
        {
            var msg = raw.sqlite3_errmsg(db).utf8_to_string();
            Error($"Sqlite backup failed. Error code: {rc} - {msg}");
        }

        return false;
    }
}

public sealed class SqliteBackupOptions
{
    public ILogger? Logger { get; set; }
    public string? SourceDatabasePath { get; set; }
    public string? DestinationDatabasePath { get; set; }
}
