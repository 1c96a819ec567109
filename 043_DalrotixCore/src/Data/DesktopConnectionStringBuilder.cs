/*
 * Builds and caches Sqlite connection strings for database files, keeping read-only and read-write
 * strings in separate static caches that every instance shares, keyed by the exact path. On a
 * cache miss it checks that the file exists, asks SqliteDatabaseHelper for the matching string and
 * stores it. Remove evicts entries so that a later call builds them afresh.
 */
using Serilog;
using Dalrotix.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace Dalrotix.Core.Data;

public class DesktopConnectionStringBuilder : IConnectionStringBuilder
{
    internal const string BuildFailedTemplate = "Failed to build connection string for {FilePath}";

    private static readonly ConcurrentDictionary<string, string> WriteConnectionStrings =
        new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, string> ReadConnectionStrings =
        new(StringComparer.Ordinal);

    private readonly ILogger _logger;

    public DesktopConnectionStringBuilder(ILogger logger)
    {
        _logger = logger.ForContext(GetType());
    }

    public string ReadWrite(string databasePath)
    {
        return Build(databasePath, false);
    }

    public string ReadOnly(string databasePath)
    {
        return Build(databasePath, true);
    }

    public string Build(string databasePath, bool readOnly = false)
    {
        try
        {
            // An empty path throws here but is caught by the general catch, so it is logged as an
            // error and null is returned.
            if (string.IsNullOrEmpty(databasePath))
            {
                throw new ArgumentNullException(nameof(databasePath));
            }

            var cache = readOnly ? ReadConnectionStrings : WriteConnectionStrings;
            if (cache.TryGetValue(databasePath, out var connectionString))
            {
                return connectionString;
            }

            // A missing file is not cached, so once the file is created a later call succeeds.
            if (File.Exists(databasePath))
            {
                var connectionStringValue = SqliteConnectionString(databasePath, readOnly);
                cache.TryAdd(databasePath, connectionStringValue);
                return connectionStringValue;
            }

            // Caught below and logged as a warning; the caller receives null, as it does for every
            // failure in this method.
            throw new FileNotFoundException("Database File Not Found", databasePath);
        }
        catch (FileNotFoundException fileNotFoundException)
        {
            // do not consider this an exception - just warn
            _logger.Warning(fileNotFoundException, BuildFailedTemplate, databasePath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, BuildFailedTemplate, databasePath);
        }

        return null;
    }

    public void Remove(string databasePath)
    {
        // Matching is by suffix, so every cached path in either cache that ends with the given
        // text is dropped, for example all entries for one file name across directories.
        foreach (var k in WriteConnectionStrings.Keys.Where(x => x.EndsWith(databasePath, StringComparison.Ordinal)))
        {
            WriteConnectionStrings.TryRemove(k, out _);
        }

        foreach (var k in ReadConnectionStrings.Keys.Where(x => x.EndsWith(databasePath, StringComparison.Ordinal)))
        {
            ReadConnectionStrings.TryRemove(k, out _);
        }
    }

    private static string SqliteConnectionString(string databasePath, bool readOnly = false)
    {
        if (!readOnly)
        {
            return SqliteDatabaseHelper.CreateWriterConnectionString(databasePath);
        }

        return SqliteDatabaseHelper.CreateReaderConnectionString(databasePath);
    }
}
