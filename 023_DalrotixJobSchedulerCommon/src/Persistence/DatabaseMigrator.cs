/*
 * Brings a MariaDB/MySQL database up to date before it is used. The constructor checks its inputs
 * and reads the database name, which is used only in log messages. MigrateMariaDb then creates the
 * database if it is missing and runs the embedded SQL scripts through DbUp. Every failure is
 * logged and returned as false rather than thrown, so the caller decides whether to stop.
 */
using DbUp;
using DbUp.Engine;
using DbUp.MySql;
using DbUp.Support;
using MySql.Data.MySqlClient;
using Serilog;
using System.Data.Common;
using System.Reflection;

namespace Dalrotix.JobScheduler.Common.Persistence;

public sealed class DatabaseMigrator
{
    private readonly ILogger _logger;
    private readonly string _connectionString;
    private readonly string? _databaseName;

    public DatabaseMigrator(ILogger logger, string connectionString)
    {
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<DatabaseMigrator>();
        if (string.IsNullOrEmpty(connectionString))
        {
            throw new ArgumentException("Value cannot be null or empty.", nameof(connectionString));
        }

        _connectionString = connectionString;
        // Parsed once here for log messages only; a null name does not stop migration.
        _databaseName = GetDatabaseName(connectionString);
    }

    /// <summary>
    /// Looks up the "Database" key first, then falls back to "Initial Catalog". A malformed string
    /// makes the builder throw ArgumentException, which yields null instead of failing
    /// construction.
    /// </summary>
    private static string? GetDatabaseName(string connectionString)
    {
        try
        {
            DbConnectionStringBuilder builder = new() { ConnectionString = connectionString };
            return builder.TryGetValue("Database", out var database)
                ? database?.ToString()
                : builder.TryGetValue("Initial Catalog", out var catalog) ? catalog?.ToString() : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    public bool MigrateMariaDb()
    {
        _logger.Information("Starting MariaDB database migration");

        try
        {
            // The database must exist before DbUp can open a connection to it for the upgrade.
            if (!CreateMariaDbDatabase())
            {
                _logger.Error("Failed to create MariaDB database {DatabaseName}", _databaseName);
                return false;
            }

            // Only resources whose full name starts with this prefix are picked up, so other
            // embedded scripts in the same assembly are ignored.
            const string scriptPrefix = "Dalrotix.JobScheduler.Common.Persistence.Scripts.MariaDb.";
            var scriptAssembly = typeof(DatabaseMigrator).Assembly;
            bool ScriptFilter(string script) => script.StartsWith(scriptPrefix, StringComparison.Ordinal);
            MySqlConnectionStringBuilder connection = new(_connectionString);
            // Applied scripts are journaled in a "schemaversions" table of the target database.
            // RunOnce means a script already recorded there is skipped on later runs.
            var upgrader = DeployChanges.To.MySqlDatabase(_connectionString)
                .JournalTo((connectionManager, upgradeLog) => new MySqlTableJournal(connectionManager, upgradeLog, connection.Database, "schemaversions"))
                .WithScriptsEmbeddedInAssembly(scriptAssembly, ScriptFilter, new SqlScriptOptions { ScriptType = ScriptType.RunOnce, RunGroupOrder = 1 })
                .LogToConsole()
                .Build();

            var result = upgrader.PerformUpgrade();
            if (!result.Successful)
            {
                _logger.Error(result.Error, "MariaDB database migration failed. {Reason}", result.Error?.Message);
                return false;
            }

            _logger.Information("MariaDB database migration completed successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "An unexpected error occurred during MariaDB database migration for {DatabaseName}", _databaseName);
            return false;
        }
    }

    private bool CreateMariaDbDatabase()
    {
        try
        {
            EnsureDatabase.For.MySqlDatabase(_connectionString);
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to create database {DatabaseName}", _databaseName);
            return false;
        }
    }
}
