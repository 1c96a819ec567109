using System;
using System.Collections.Generic;
using System.Threading;
using Dapper;
using MathNet.Numerics.Statistics;
using Microsoft.Data.Sqlite;

namespace Dalrotix.Data.Sqlite;

public static class ConnectionExtensions
{
    private static readonly string ReadPragmas = "PRAGMA busy_timeout=5000;" +
                                                 "PRAGMA journal_mode=WAL;" +
                                                 "PRAGMA synchronous=NORMAL;" +
                                                 "PRAGMA temp_store=MEMORY;" +
                                                 "PRAGMA cache_size = -262144;" +
                                                 "PRAGMA mmap_size = 268435456;" +
                                                 "PRAGMA threads = 0;" +
                                                 "PRAGMA wal_autocheckpoint=1000;" +
                                                 "PRAGMA page_size=4096;";

    private static readonly string WritePragmas = "PRAGMA busy_timeout=10000;" +
                                                  "PRAGMA journal_mode=WAL;" +
                                                  "PRAGMA synchronous=NORMAL;" +
                                                  "PRAGMA temp_store=MEMORY;" +
                                                  "PRAGMA cache_size = -262144;" +
                                                  "PRAGMA mmap_size = 268435456;" +
                                                  "PRAGMA threads = 0;" +
                                                  "PRAGMA wal_autocheckpoint=1000;" +
                                                  "PRAGMA page_size=4096;";

    /// <summary>
    /// This batch and the next repeat WritePragmas and ReadPragmas minus busy_timeout, because
    /// OpenConnectionWithRetries sets the timeout in a separate command before running them.
    /// </summary>
    private static readonly string WritePragmasWithoutTimeout = 
                                                  "PRAGMA journal_mode=WAL;" +
                                                  "PRAGMA synchronous=NORMAL;" +
                                                  "PRAGMA temp_store=MEMORY;" +
                                                  "PRAGMA cache_size = -262144;" +
                                                  "PRAGMA mmap_size = 268435456;" +
                                                  "PRAGMA threads = 0;" +
                                                  "PRAGMA wal_autocheckpoint=1000;" +
                                                  "PRAGMA page_size=4096;";

    private static readonly string ReadPragmasWithoutTimeout =
                                                  "PRAGMA journal_mode=WAL;" +
                                                  "PRAGMA synchronous=NORMAL;" +
                                                  "PRAGMA temp_store=MEMORY;" +
                                                  "PRAGMA cache_size = -262144;" +
                                                  "PRAGMA mmap_size = 268435456;" +
                                                  "PRAGMA threads = 0;" +
                                                  "PRAGMA wal_autocheckpoint=1000;" +
                                                  "PRAGMA page_size=4096;";

    public static void OpenConnection(this SqliteConnection connection, bool reader = false, bool enableForeignKeys = false)
    {
        connection.Open();
        using var cmd = connection.CreateCommand();
        // foreign_keys is appended only on request, so by default SQLite leaves foreign key
        // constraints unenforced on this connection.
        cmd.CommandText = (reader ? ReadPragmas : WritePragmas) + (enableForeignKeys ? "PRAGMA foreign_keys=ON;" : "");
        cmd.ExecuteNonQuery();
        
        AddFunctions(connection);
    }

    /// <summary>
    /// Reaches the same state as OpenConnection, minus the foreign_keys option. On SQLITE_BUSY the
    /// connection is closed and the whole open-and-configure sequence is repeated. Any other
    /// exception, or a third BUSY failure, reaches the caller.
    /// </summary>
    public static void OpenConnectionWithRetries(this SqliteConnection connection, bool reader = false)
    {
        const int maxRetries = 3;
        
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                connection.Open();
                
                // First set busy timeout (critical for concurrent WAL access)
                using (var busyTimeoutCmd = connection.CreateCommand())
                {
                    busyTimeoutCmd.CommandText = reader ? "PRAGMA busy_timeout=5000;" : "PRAGMA busy_timeout=10000;";
                    busyTimeoutCmd.ExecuteNonQuery();
                }
                
                // Then set other pragmas (excluding busy_timeout to avoid duplication)
                using var cmd = connection.CreateCommand();
                cmd.CommandText = reader ? ReadPragmasWithoutTimeout : WritePragmasWithoutTimeout;
                cmd.ExecuteNonQuery();
                
                AddFunctions(connection);
                return;
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 5) // SQLITE_BUSY
            {
                // Because the last attempt rethrows, at most two sleeps ever happen, and the third
                // failure surfaces the original exception.
                if (attempt == maxRetries)
                {
                    throw;
                }
                
                // Close the connection before retrying
                if (connection.State != System.Data.ConnectionState.Closed)
                {
                    // Closing puts the connection back in the closed state, so the next
                    // iteration's Open call starts cleanly.
                    connection.Close();
                }
                
                // Small delay before retry
                Thread.Sleep(50 * (1 << (attempt - 1))); // Exponential backoff: 50ms, 100ms
            }
        }
    }

    /// <summary>
    /// Adds the given parameters to a fresh command and returns the count from ExecuteNonQuery. An
    /// empty params array runs the text with no parameters.
    /// </summary>
    public static int ExecuteNonQueryWithParams(this SqliteConnection connection, string commandText, params SqliteParameter[] parameters)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = commandText;
        cmd.Parameters.AddRange(parameters);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves temporary tables and indices to disk for this connection only; UseMemoryTempStore
    /// restores the setting the open methods apply.
    /// </summary>
    public static void UseFileTempStore(this SqliteConnection connection)
    {
        connection.Execute("PRAGMA temp_store=FILE;");
    }

    public static void UseMemoryTempStore(this SqliteConnection connection)
    {
        connection.Execute("PRAGMA temp_store=MEMORY;");
    }

    /// <summary>
    /// Adds the REGEXP function and the StandardDeviation, Median and quartile aggregates to the SQLite connection.
    /// </summary>
    /// <param name="connection">The SQLite connection instance.</param>
    public static void AddFunctions(this SqliteConnection connection)
    {
        // SQLite rewrites X REGEXP Y as regexp(Y, X), so the pattern arrives as the first
        // argument. A null or empty pattern or input yields false, and any exception from Regex,
        // such as an invalid pattern, is swallowed and also yields false.
        connection.CreateFunction("REGEXP", (string pattern, string input) =>
        {
            try
            {
                if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
                {
                    return false;
                }

                return System.Text.RegularExpressions.Regex.IsMatch(input, pattern);
            }
            catch
            {
                // ignored
            }

            return false;
        });


        // NULL values are skipped, as SQLite's own aggregates do.
        connection.CreateAggregate<double?, (int, double, double), double>("StandardDeviation", (0, 0d, 0d), (context, value) =>
        {
            if (value is not double v)
            {
                return context;
            }

            context.Item1 += 1;
            context.Item2 += v;
            context.Item3 += v * v;
            return context;
        },
            (context) => Math.Sqrt((context.Item3 - context.Item2 * context.Item2 / context.Item1) / context.Item1));

        // Median and the quartiles (the internal link averages), as Dalrotix.Core.Data's SQLiteFunctions
        // compute them for System.Data.SQLite.
        AddValuesAggregate(connection, "Median", Statistics.Median);
        AddValuesAggregate(connection, "LowerQuartile", Statistics.LowerQuartile);
        AddValuesAggregate(connection, "UpperQuartile", Statistics.UpperQuartile);
    }

    /// <summary>
    /// Collects non-null values into a list that is created on the first one, then hands the list
    /// to the MathNet statistic. If every input is NULL or there are no rows, the list stays null
    /// and the aggregate returns NULL rather than calling the statistic on nothing.
    /// </summary>
    private static void AddValuesAggregate(SqliteConnection connection, string name, Func<IEnumerable<double>, double> aggregate) =>
        connection.CreateAggregate<double?, List<double>, double?>(name, null,
            (values, value) => { if (value is double v) (values ??= []).Add(v); return values; },
            values => values is null ? null : aggregate(values));
}
