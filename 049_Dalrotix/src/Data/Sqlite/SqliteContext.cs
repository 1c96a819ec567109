/*
 * Base class for contexts bound to one SQLite file in either a reader or a writer role. The
 * constructor picks the connection string once and caches it in static dictionaries keyed by data
 * source, so every context for the same path and role shares it. Readers open read-only with
 * pooling, and writers open read-write-create without pooling. CreateDatabase makes the file and
 * switches it to WAL when it does not exist yet.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Dalrotix.Data.Sqlite;

public abstract class SqliteContext
{
    /// <summary>
    /// Static, so the cache spans all instances of every derived context in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _writerConnectionStrings = new();
    private static readonly ConcurrentDictionary<string, string> _readerConnectionStrings = new();
    private readonly SqliteContextType _contextType;

    public ILogger Logger { get; }
    public string Datasource { get; }
    public string ConnectionString { get; }

    protected SqliteContext(ILogger logger, string dataSource, SqliteContextType contextType)
    {
        // Tags log events with the concrete derived type rather than SqliteContext.
        Logger = logger.ForContext(GetType());
        Datasource = dataSource;
        _contextType = contextType;
        ConnectionString = GetConnectionString();
    }

    public void CreateDatabase()
    {
        if (File.Exists(Datasource))
        {
            return;
        }

        // Creates an empty file and releases its handle immediately; SQLite treats a zero-length
        // file as a new empty database when the connection below opens it.
        using (File.Create(Datasource))
        {
        }

        using var connection = new SqliteConnection(GetConnectionString());
        connection.OpenConnection();
        using var cmd = connection.CreateCommand();
        // journal_mode=WAL is stored in the database file and persists for later connections.
        // synchronous and the 30000 ms busy_timeout apply only to this connection, which is closed
        // right after.
        cmd.CommandText = """
                            PRAGMA journal_mode = WAL;
                            PRAGMA synchronous = NORMAL;
                            PRAGMA busy_timeout = 30000;
                          """;
        cmd.ExecuteNonQuery();
        connection.Close();
    }

    private string GetConnectionString()
    {
        return _contextType == SqliteContextType.Reader 
            ? GetReaderConnectionString() 
            : GetWriterConnectionString();
    }

    private string GetReaderConnectionString()
    {
        if (_readerConnectionStrings.TryGetValue(Datasource, out var cached))
        {
            return cached;
        }

        var connectionString = CreateReaderConnectionString(Datasource);
        // If two threads miss the cache together, both build the same string and TryAdd keeps the
        // first; the result is identical either way.
        _readerConnectionStrings.TryAdd(Datasource, connectionString);
        return connectionString;
    }

    private static string CreateReaderConnectionString(string dataSource)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            Mode = SqliteOpenMode.ReadOnly,
            DataSource = dataSource,
            Pooling = true,
            ForeignKeys = true,
            RecursiveTriggers = true,
            DefaultTimeout = 30000
        };
        return builder.ConnectionString;
    }

    private string GetWriterConnectionString()
    {
        if (_writerConnectionStrings.TryGetValue(Datasource, out var cached))
        {
            return cached;
        }

        var connectionString = CreateWriteConnectionString(Datasource);
        _writerConnectionStrings.TryAdd(Datasource, connectionString);
        return connectionString;
    }

    private static string CreateWriteConnectionString(string dataSource)
    {
        // Pooling is off for writers, so disposing a writer connection closes the underlying file
        // rather than keeping it for reuse.
        var builder = new SqliteConnectionStringBuilder
        {
            Mode = SqliteOpenMode.ReadWriteCreate,
            DataSource = dataSource,
            Pooling = false,
            ForeignKeys = true,
            RecursiveTriggers = true,
            DefaultTimeout = 30000
        };
        return builder.ConnectionString;
    }

    /// <summary>
    /// Registers the same REGEXP function and StandardDeviation aggregate as
    /// ConnectionExtensions.AddFunctions; here the aggregate returns 0 when no rows were
    /// accumulated.
    /// </summary>
    public static void AddFunctions(SqliteConnection connection)
    {
        connection.CreateFunction("REGEXP", (string pattern, string input) =>
        {
            try
            {
                if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
                {
                    return false;
                }

                return System.Text.RegularExpressions.Regex.IsMatch(input.AsSpan(), pattern);
            }
            catch
            {
                // ignored
            }

            return false;
        });

        connection.CreateAggregate<double, (int, double, double), double>("StandardDeviation", (0, 0d, 0d), (context, value) =>
        {
            context.Item1 += 1;
            context.Item2 += value;
            context.Item3 += value * value;
            return context;
        },
            (context) => context.Item1 == 0
                ? 0
                : Math.Sqrt((context.Item3 - context.Item2 * context.Item2 / context.Item1) / context.Item1));
    }
}
