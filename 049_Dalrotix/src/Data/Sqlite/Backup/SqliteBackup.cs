/*
 * Copies one SQLite database file into another through SQLite's online backup API, called via the
 * SQLitePCL raw bindings. Backup opens the source and then the destination, starts a backup
 * between their "main" schemas, and steps through it in 2000-page chunks, reporting progress after
 * each step. Between steps it pauses 50 ms while the result is OK, LOCKED or BUSY. Failure codes
 * reach the Error callback through IsOkResultCode, and exceptions are logged, not thrown. The
 * finally block closes both connections, forces a garbage collection and reports the elapsed time
 * through Finished, whether or not the copy succeeded.
 */
using System.Diagnostics;
using Serilog;
using SQLitePCL;

namespace Dalrotix.Data.Sqlite.Backup;

public sealed class SqliteBackup
{
    /// <summary>
    /// Maximum pages copied per sqlite3_backup_step call, so a 10000-page database needs five
    /// steps.
    /// </summary>
    private const int NumberOfPagesToBackupEachIteration = 2000;
    
    private readonly SqliteBackupOptions _options;
    private int _totalPages;
    private int _remainingPages;
    /// <summary>
    /// Percentage from 0 to 100, recomputed after each step; the loop logs the value from the
    /// previous step before the next one runs.
    /// </summary>
    private int _completed;
    
    /// <summary>
    /// Invoked after every step, including the last one.
    /// </summary>
    public Action<int, int, int> Progress; // remainingPages, totalPages, completed%
    /// <summary>
    /// Invoked once from the finally block, so it also fires after a failed or aborted backup.
    /// </summary>
    public Action<double> Finished; // timeMs
    /// <summary>
    /// When this is null, failures are only logged and IsOkResultCode just returns false.
    /// </summary>
    public Action<string> Error; // errorMessage

    public SqliteBackup(SqliteBackupOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        if (!File.Exists(_options.SourceDatabasePath))
            throw new FileNotFoundException("The specified database file to backup does not exist.",
                _options.SourceDatabasePath);
        
        // Initialises the bundled native SQLite provider before any raw call is made.
        Batteries_V2.Init();
    }

    public void Backup()
    {
        sqlite3? sourceDb = null;
        sqlite3? destinationDb = null;

        int rc;
        var timestamp = Stopwatch.GetTimestamp();
        
        try
        {
            _options.Logger?.Information("Sqlite backup source: {Path}", _options.SourceDatabasePath);
            // A failed open skips everything up to the finally block; IsOkResultCode reports only
            // the code because no connection is passed.
            rc = raw.sqlite3_open(_options.SourceDatabasePath, out sourceDb!);
            
            if (IsOkResultCode(rc))
            {
                _options.Logger?.Information("Sqlite backup destination: {Path}", _options.DestinationDatabasePath);
                rc = raw.sqlite3_open(_options.DestinationDatabasePath, out destinationDb!);
                
                if (IsOkResultCode(rc))
                {
                    _options.Logger?.Information("Sqlite backup initialising");
                    // Returns null when the backup cannot start; the step loop is then skipped,
                    // and the failure is read from the destination connection below.
                    var sqliteBackup = raw.sqlite3_backup_init(destinationDb!, "main", sourceDb!, "main");
                    if (sqliteBackup != null)
                    {
                        do
                        {
                            _options.Logger?.Warning("Sqlite backup completion: {Completion}", _completed);
                            rc = raw.sqlite3_backup_step(sqliteBackup, NumberOfPagesToBackupEachIteration);

                            _totalPages = raw.sqlite3_backup_pagecount(sqliteBackup);
                            _remainingPages = raw.sqlite3_backup_remaining(sqliteBackup);
                            // Example: 10000 total pages with 8000 remaining gives 2000 / 10000 =
                            // 0.2, which is 20.
                            _completed = (int)Math.Round(100.0 * ((double)(_totalPages - _remainingPages) / _totalPages), 0, MidpointRounding.AwayFromZero);
                            
                            Progress?.Invoke(_remainingPages, _totalPages, _completed);

                            // OK means pages remain, and LOCKED or BUSY mean a retry, so each case
                            // waits 50 ms before the next step; DONE or any other code ends the
                            // loop.
                            if (rc == raw.SQLITE_OK || rc is raw.SQLITE_LOCKED or raw.SQLITE_BUSY)
                            {
                                _options.Logger?.Information("Sqlite backup sleeping: {ResultCode}", rc);
                                Task.Delay(50).Wait();
                            }

                        } while (rc == raw.SQLITE_OK || rc is raw.SQLITE_LOCKED or raw.SQLITE_BUSY);
                        
                        _options.Logger?.Information("Sqlite backup: pages moved");
                        ReleasingSqliteBackupResources(sqliteBackup);
                    }

                    _options.Logger?.Information("Sqlite backup: checking for errors");
                    // Reports the last error recorded on the destination connection, where backup
                    // init, step and finish record their errors.
                    rc = raw.sqlite3_errcode(destinationDb);
                    // The return value is ignored; the call only logs the code and raises Error
                    // when the code is not OK, BUSY or DONE.
                    IsOkResultCode(rc, destinationDb);
                }
            }
        }
        catch (Exception ex)
        {
            _options.Logger?.Error(ex, "Sqlite backup failed");
        }
        finally
        {
            if (sourceDb != null)
            {
                _options.Logger?.Information("Sqlite backup: closing source database");
                rc = raw.sqlite3_close(sourceDb);
                IsOkResultCode(rc, sourceDb);
            }
                
            // The destination connection is closed only here; close_v2 is called on both handles.
            CloseSqliteDatabases(sourceDb, destinationDb);
            ReleaseMemory();

            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(timestamp);
            Finished?.Invoke(elapsed.TotalMilliseconds);
            _options.Logger?.Information("Sqlite backup took {ElapsedMs}ms", (long)elapsed.TotalMilliseconds);
        }
    }

    private static void CloseSqliteDatabases(sqlite3? sourceDb, sqlite3? destinationDb)
    {
        raw.sqlite3_close_v2(sourceDb);
        raw.sqlite3_close_v2(destinationDb);
    }

    /// <summary>
    /// Forces a full collection and runs finalizers; any exception is ignored, so the finally block
    /// continues.
    /// </summary>
    private static void ReleaseMemory()
    {
        try
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.WaitForPendingFinalizers();
            GC.WaitForFullGCComplete();
        }
        catch { }
    }

    /// <summary>
    /// Finishing the backup releases the native backup handle; exceptions are logged, not rethrown.
    /// </summary>
    private void ReleasingSqliteBackupResources(sqlite3_backup? sqliteBackup)
    {
        try
        {
            _options.Logger?.Information("Sqlite backup: releasing resources");
            raw.sqlite3_backup_finish(sqliteBackup);
        }
        catch (Exception ex)
        {
            _options.Logger?.Error(ex, "Error releasing Sqlite backup resources");
        }
    }
    
    /// <summary>
    /// OK, BUSY and DONE count as success. Any other code returns false and, if Error is set, sends
    /// a message with the code, plus sqlite3_errmsg text when a connection is given.
    /// </summary>
    private bool IsOkResultCode(int rc, sqlite3? db = null) 
    {
        _options.Logger?.Information("Sqlite backup result code {ResultCode}", rc);
        
        if (rc is raw.SQLITE_OK or raw.SQLITE_BUSY or raw.SQLITE_DONE)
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
            var errorMsg = raw.sqlite3_errmsg(db).utf8_to_string();
            Error($"Sqlite backup failed. Error code: {rc} - {errorMsg}");
        }
        
        return false;
    }
}
