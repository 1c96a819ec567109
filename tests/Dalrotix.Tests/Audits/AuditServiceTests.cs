using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Audits.Mappers;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core;
using Dalrotix.Monitoring.Logging;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Audits;

/// <summary>
/// Pause, resume and stop of an audit as the V1 API and the MCP server hand them to AuditService:
/// the status is only requested (the scheduler acts on it) and only from the states the rules allow;
/// the main database is a SQLite file under the desktop's own session.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class AuditServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-audits-").FullName;
    private readonly MainDatabaseSession _session;
    private readonly AuditService _service;

    /// <summary>Database commands take their logger from the program's static provider; this one drops everything.</summary>

    public AuditServiceTests()
    {
        if (StaticServiceProvider.ServiceCollection.Provider is null)
        {
            StaticServiceProvider.Init(new ServiceCollection().AddSingleton<ILokiLogger, QuietLokiLogger>().BuildServiceProvider());
        }

        // The session opens the main database file the start path has created, so it is made first.
        using (var connection = new SqliteConnection($"Data Source={MainDatabaseSession.DatabaseFilePath(_directory)};Pooling=False"))
        {
            connection.Execute(SqliteSqlBuilder.CreateTable<WebsiteAudit>());
            connection.Execute(SqliteSqlBuilder.CreateTable<WebsiteAuditCrawl>());
        }

        _session = new MainDatabaseSession(Logger.None, _directory, new DesktopConnectionStringBuilder(Logger.None));
        _service = new AuditService(_session, Logger.None, new AuditHintLoader(_session, Logger.None));
    }

    public void Dispose()
    {
        _session.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    private string AddCrawl(WebsiteAuditorStatus status)
    {
        var crawl = new WebsiteAuditCrawl { WebsiteAuditId = 1, Url = "https://a.test/", Status = status, Uuid = Guid.NewGuid().ToString("N") };
        _session.Execute((connection, transaction) => connection.Execute(SqlBuilder.Insert<WebsiteAuditCrawl>(), crawl, transaction));
        return crawl.Uuid;
    }

    private WebsiteAuditorStatus StoredStatus(string uuid) => _session.Query(new GetWebsiteAuditCrawlByUuidQuery(uuid)).Status;

    [Fact]
    public void PauseResumeStop_RequestTheNewStatusOnlyFromTheStatesTheyAllow()
    {
        var running = AddCrawl(WebsiteAuditorStatus.Running);
        var paused = AddCrawl(WebsiteAuditorStatus.Paused);
        var finished = AddCrawl(WebsiteAuditorStatus.Finished);

        _service.Pause(new GetAuditRequest(running));
        _service.Resume(new GetAuditRequest(paused));
        Assert.Equal(WebsiteAuditorStatus.PauseRequested, StoredStatus(running));
        Assert.Equal(WebsiteAuditorStatus.ResumeRequested, StoredStatus(paused));

        var refused = Assert.Throws<InvalidAuditStateException>(() => _service.Stop(new GetAuditRequest(finished)));
        Assert.Equal("stop", refused.Action);
        Assert.Equal(WebsiteAuditorStatus.Finished, StoredStatus(finished));
        Assert.Throws<InvalidAuditStateException>(() => _service.Resume(new GetAuditRequest(finished)));

        Assert.Throws<AuditNotFoundException>(() => _service.Pause(new GetAuditRequest("no-such-audit")));
    }

    [Fact]
    public void A_running_crawl_lists_the_same_urls_found_as_its_single_get_discovers()
    {
        var crawl = new WebsiteAuditCrawl { Status = WebsiteAuditorStatus.Running, NumberOfQueuedUrls = 40, NumberOfAuditedUrls = 12 };

        var listed = AuditMapper.ToListItemResponse(crawl, "p");
        var single = AuditMapper.ToResponse(crawl, "p", null, null, false);

        Assert.Equal(40, single.Progress.UrlsDiscovered);
        Assert.Equal(single.Progress.UrlsDiscovered, listed.UrlsFound);
    }
}
