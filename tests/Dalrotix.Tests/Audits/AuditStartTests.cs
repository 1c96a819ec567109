using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Data;
using Dalrotix.Core.IO;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Import;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Desktop.Core.IO;
using Dalrotix.Desktop.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Audits;

/// <summary>
/// Starting an audit of a stored project (V1 API / MCP: AuditService.Start, which hands the project
/// to WebsiteAuditManager): the crawl is queued in the main database with its own migrated SQLite file,
/// where the scheduler picks it up; an unknown project is refused. An exported audit (.sbp) imports
/// as a new finished project with its database, and only once.
/// </summary>
[Collection(nameof(AuditStartTests))]
public sealed class AuditStartTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-start-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// The program's static provider as the start path fills it (other tests only add a logger to it,
    /// so this class runs alone, see the collection below), over a migrated main database; the
    /// project is stored and its audit started through AuditService.
    /// </summary>
    private (MainDatabaseSession Session, AuditService Service, WebsiteAudit Project, WebsiteAuditCrawl Crawl) StartAudit()
    {
        var mainDatabase = MainDatabaseSession.DatabaseFilePath(_directory);
        DatabaseMigrator.Updates($"Data Source={mainDatabase};Pooling=False", ["Main"], typeof(DatabaseMigrator).Assembly);

        var directories = new DesktopDirectories(Logger.None) { DataDirectory = _directory, TempDirectory = Path.Combine(_directory, "Temp") };
        var lokiLogger = new QuietLokiLogger();
        var connectionStrings = new DesktopConnectionStringBuilder(Logger.None);
        var settings = new SettingsHelper(connectionStrings.ReadWrite(mainDatabase), lokiLogger);
        var services = new ServiceCollection()
            .AddSingleton<ILokiLogger>(lokiLogger)
            .AddSingleton<IDataDirectories>(directories)
            .AddSingleton<IConnectionStringBuilder>(connectionStrings)
            .AddSingleton<ICrawlerLimitsClient>(new DesktopCrawlerLimitsClient(Logger.None))
            .AddSingleton(new DalrotixConfig { ApplicationType = ApplicationType.Desktop, DataDirectories = directories })
            .AddSingleton(settings);
        StaticServiceProvider.Init(services.BuildServiceProvider());
        // As the start path (ApplicationBuilder) does when no audit data folder is set.
        var stored = settings.Settings;
        stored.AuditDataDirectory = _directory;
        settings.Save(stored);

        var session = new MainDatabaseSession(Logger.None, _directory, connectionStrings);
        var project = new WebsiteAudit { Name = "site", Url = "http://127.0.0.1:1/", Settings = new(), PreAuditResults = new() };
        project.Serialize();
        session.ExecuteCommand(new InsertWebsiteAuditCommand(project));

        var service = new AuditService(session, Logger.None, new AuditHintLoader(session, Logger.None));
        var started = service.Start(new StartAuditRequest(project.Uuid));
        return (session, service, project, session.Query(new GetWebsiteAuditCrawlByUuidQuery(started.Id)));
    }

    [Fact]
    public void Start_QueuesACrawlWithItsOwnDatabase_UnknownProjectIsRefused()
    {
        var (session, service, project, crawl) = StartAudit();
        using var _ = session;

        Assert.Equal(WebsiteAuditorStatus.Queued, crawl.Status);
        Assert.Equal(project.Id, crawl.WebsiteAuditId);
        Assert.True(File.Exists(crawl.DatabasePath));
        Assert.StartsWith(_directory, crawl.DatabasePath);
        using (var crawlDatabase = new SqliteConnection($"Data Source={crawl.DatabasePath};Pooling=False"))
        {
            // The crawl's own database is migrated and carries the crawl row.
            Assert.Equal(1L, crawlDatabase.ExecuteScalar<long>("SELECT COUNT(*) FROM WebsiteAuditCrawl WHERE Id = @Id", new { crawl.Id }));
        }

        Assert.Throws<Dalrotix.Api.Core.Projects.ProjectNotFoundException>(() => service.Start(new StartAuditRequest("no-such-project")));
    }

    [Fact]
    public void ExportedAudit_ImportsAsANewFinishedProject_Once()
    {
        var (session, _, project, crawl) = StartAudit();
        using var _ = session;
        var exportPath = new WebsiteAuditExporter(Logger.None, crawl).ExportTo(Directory.CreateDirectory(Path.Combine(_directory, "exports")).FullName);

        var errors = new List<string>();
        var importer = new WebsiteAuditImporter();
        importer.Errored += errors.Add;
        var imported = importer.Import(exportPath);

        Assert.Empty(errors);
        Assert.True(imported.Imported);
        Assert.Equal(WebsiteAuditorStatus.Finished, imported.Status);
        Assert.NotEqual(project.Id, imported.WebsiteAuditId);
        Assert.True(session.Query(new GetWebsiteAuditQuery(imported.WebsiteAuditId)).Imported);
        Assert.NotEqual(crawl.DatabasePath, imported.DatabasePath);
        using (var crawlDatabase = new SqliteConnection($"Data Source={imported.DatabasePath};Pooling=False"))
        {
            // The audit's own database came along into the new project's folder.
            Assert.Equal(1L, crawlDatabase.ExecuteScalar<long>("SELECT COUNT(*) FROM WebsiteAuditCrawl WHERE Id = @Id", new { crawl.Id }));
        }

        new WebsiteAuditImporter { Errored = errors.Add }.Import(exportPath);
        Assert.Equal(["It looks like you've already imported this audit!"], errors);
    }

    [Fact]
    public void Export_ThatCannotWriteItsArchive_GivesNoArchivePath()
    {
        var (session, _, _, crawl) = StartAudit();
        using var _ = session;
        var exporter = new WebsiteAuditExporter(Logger.None, crawl);
        var exports = Directory.CreateDirectory(Path.Combine(_directory, "exports")).FullName;
        // A folder already holds the archive's name, so the archive cannot be written.
        Directory.CreateDirectory(Path.Combine(exports, exporter.GetExportFileName()));
        var errors = new List<string>();
        exporter.Errored += errors.Add;

        var exportPath = exporter.ExportTo(exports);

        Assert.Null(exportPath);
        Assert.Single(errors);
    }
}

[CollectionDefinition(nameof(AuditStartTests), DisableParallelization = true)]
public sealed class AuditStartTestsCollection;
