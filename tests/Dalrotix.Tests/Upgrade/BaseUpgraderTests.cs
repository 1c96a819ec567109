/*
 * Runs BaseUpgrader against a fresh SQLite file for each test instance, with the scripts supplied
 * inline through a small subclass. One test upgrades twice and checks that the script's insert
 * took effect once. The other gives a script that cannot succeed and expects false rather than an
 * exception.
 */
using Dalrotix.Upgrade;
using DbUp.Builder;
using Microsoft.Data.Sqlite;
using Serilog;
using Xunit;

namespace Dalrotix.Tests.Upgrade;

// The back end upgrades its SQLite database at start through BaseUpgrader: a script runs once and
// is then skipped, and a failing script makes the upgrade report false instead of throwing.
public class BaseUpgraderTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"dalrotix-upgrade-{Guid.NewGuid():N}.db");

    /// <summary>
    /// The scripts are captured by the primary constructor and registered by name each time the
    /// engine is built, so both Upgrade calls see the same named script.
    /// </summary>
    private sealed class ScriptUpgrader(params (string Name, string Sql)[] scripts) : BaseUpgrader<ScriptUpgrader>(new LoggerConfiguration().CreateLogger())
    {
        public override void AddScripts(UpgradeEngineBuilder builder)
        {
            foreach (var (name, sql) in scripts)
            {
                builder.WithScript(name, sql);
            }
        }

        public override bool Upgrade(string connectionString) => RunUpdater(connectionString, [], []);
    }

    private string ConnectionString => $"Data Source={_path}";

    [Fact]
    public void A_script_runs_once_and_later_upgrades_skip_it()
    {
        var upgrader = new ScriptUpgrader(("001-settings.sql", "CREATE TABLE Settings (Id INTEGER); INSERT INTO Settings VALUES (1);"));

        Assert.True(upgrader.Upgrade(ConnectionString));
        Assert.True(upgrader.Upgrade(ConnectionString));

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var count = connection.CreateCommand();
        count.CommandText = "SELECT COUNT(*) FROM Settings";
        // There is one row after two upgrades; had the script run a second time, the insert would
        // have made the count 2.
        Assert.Equal(1L, count.ExecuteScalar());
    }

    [Fact]
    public void A_failing_script_makes_the_upgrade_report_false()
    {
        // The new database has no table named Missing, so this ALTER fails.
        Assert.False(new ScriptUpgrader(("001-broken.sql", "ALTER TABLE Missing ADD COLUMN X INTEGER;")).Upgrade(ConnectionString));
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so the pools are cleared before
        // File.Delete removes it.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
