using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Data;
using Dalrotix.Core.IO;
using Dalrotix.Desktop.Core.IO;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Configuration;

/// <summary>
/// SettingsHelper.Save writes the settings row of the main database through the program's static
/// provider (so this class runs alone, see the collection below); a write that fails reaches the
/// caller, which would otherwise answer that the settings were saved.
/// </summary>
[Collection(nameof(SettingsSaveTests))]
public sealed class SettingsSaveTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-settings-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    [Fact]
    public void Save_writes_the_settings_row_and_throws_when_the_write_fails()
    {
        var mainDatabase = MainDatabaseSession.DatabaseFilePath(_directory);
        DatabaseMigrator.Updates($"Data Source={mainDatabase};Pooling=False", ["Main"], typeof(DatabaseMigrator).Assembly);
        var connectionStrings = new DesktopConnectionStringBuilder(Logger.None);
        StaticServiceProvider.Init(new ServiceCollection()
            .AddSingleton<ILokiLogger, QuietLokiLogger>()
            .AddSingleton<IDataDirectories>(new DesktopDirectories(Logger.None) { DataDirectory = _directory, TempDirectory = Path.Combine(_directory, "Temp") })
            .AddSingleton<IConnectionStringBuilder>(connectionStrings)
            .BuildServiceProvider());
        var helper = new SettingsHelper(connectionStrings.ReadWrite(mainDatabase), new QuietLokiLogger());
        var settings = helper.Reload();

        settings.PageSize = 50;
        helper.Save(settings);
        using (var connection = new SqliteConnection($"Data Source={mainDatabase};Pooling=False"))
        {
            Assert.Equal(50L, connection.ExecuteScalar<long>("SELECT PageSize FROM Settings"));
            // A column the save writes is gone, so the UPDATE cannot run.
            connection.Execute("ALTER TABLE Settings DROP COLUMN PageSize");
        }

        settings.PageSize = 75;
        Assert.ThrowsAny<Exception>(() => helper.Save(settings));
    }
}

[CollectionDefinition(nameof(SettingsSaveTests), DisableParallelization = true)]
public sealed class SettingsSaveTestsCollection;
