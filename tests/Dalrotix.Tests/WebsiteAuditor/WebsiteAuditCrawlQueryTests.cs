/*
 * Runs the crawl and audit queries and commands against an in-memory SQLite database whose
 * WebsiteAuditCrawl and WebsiteAudit tables are created from the row classes in the constructor.
 * One connection per test instance is shared by the helpers and the queries, and Dispose closes
 * it, which discards the database. Rows go in either through raw SQL naming only the columns a
 * test needs, or through the generic insert builder from whole row objects. Queries get a
 * transaction, or null for none.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.PreAudit;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// The crawl rows of the main database as the audit pages and the Google account screen use them:
/// the tables are built from the row classes as the migrations do.
/// </summary>
public sealed class WebsiteAuditCrawlQueryTests : IDisposable
{
    /// <summary>
    /// The in-memory database belongs to this one connection, so every statement in a test must go
    /// through it.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");

    public WebsiteAuditCrawlQueryTests()
    {
        _connection.Open();
        _connection.Execute(SqliteSqlBuilder.CreateTable<WebsiteAuditCrawl>());
        _connection.Execute(SqliteSqlBuilder.CreateTable<WebsiteAudit>());
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Status is stored as the enum's integer value. Every row gets the same Created value, so
    /// creation time cannot decide the order between them.
    /// </summary>
    private void AddCrawl(long websiteAuditId, WebsiteAuditorStatus status, string url) =>
        _connection.Execute(
            "INSERT INTO WebsiteAuditCrawl (WebsiteAuditId, Url, Created, Status) VALUES (@websiteAuditId, @url, '2026-01-01 00:00:00', @status)",
            new { websiteAuditId, url, status = (int)status });

    [Fact]
    public void ActiveCrawlsList_LeavesOutCancelledAndDeletedCrawlsAndOtherAudits_NewestFirstByPage()
    {
        // Audit 1 gets six crawls. Crawl 2 (Cancelled), crawl 4 (DeleteRequested) and audit 2's
        // crawl must be left out, which leaves 5, 3 and 1 in newest-first order.
        AddCrawl(1, WebsiteAuditorStatus.Finished, "https://a.test/1");
        AddCrawl(1, WebsiteAuditorStatus.Cancelled, "https://a.test/2");
        AddCrawl(1, WebsiteAuditorStatus.Running, "https://a.test/3");
        AddCrawl(2, WebsiteAuditorStatus.Finished, "https://b.test/1");
        AddCrawl(1, WebsiteAuditorStatus.DeleteRequested, "https://a.test/4");
        AddCrawl(1, WebsiteAuditorStatus.Paused, "https://a.test/5");

        using var transaction = _connection.BeginTransaction();
        // Both calls ask for audit 1 with two rows per page, and the last argument picks the page.
        // Page 1 holds crawls 5 and 3, and page 2 holds crawl 1.
        var firstPage = new FetchAllActiveWebsiteAuditCrawlsListQuery(1, 2, 1).Execute(_connection, transaction);
        var secondPage = new FetchAllActiveWebsiteAuditCrawlsListQuery(1, 2, 2).Execute(_connection, transaction);

        Assert.Equal(["https://a.test/5", "https://a.test/3"], firstPage.Select(c => c.Url));
        Assert.Equal(["https://a.test/1"], secondPage.Select(c => c.Url));
        Assert.All(firstPage.Concat(secondPage), c => Assert.Equal(1, c.WebsiteAuditId));
        Assert.Equal(WebsiteAuditorStatus.Paused, firstPage[0].Status);
    }

    /// <summary>
    /// Both Google settings point at the same account id, so a single removal has to clear both of
    /// them.
    /// </summary>
    private static WebsiteAuditCrawlSettings GoogleSettings(int accountId) => new()
    {
        GoogleAnalyticsSettings = new GoogleAnalyticsSettings { GoogleAccountId = accountId },
        GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings { GoogleAccountId = accountId },
    };

    [Fact]
    public void RemoveGoogleAccount_ClearsTheAccountFromItsCrawlsAndTheirAudit_LeavesOtherAccountsAndPreAuditResults()
    {
        // The audit's settings use account 7, and its serialized pre-audit results must survive
        // the command.
        var audit = new WebsiteAudit { Name = "a", SerializedSettings = GoogleSettings(7).Serialize(), SerializedPreAuditResults = new PreAuditResults().Serialize() };
        _connection.Execute(SqlBuilder.Insert<WebsiteAudit>(), audit);
        // Account ids are written both to the crawl's columns and into its serialized settings.
        // The crawl for 7 must be cleared and the crawl for 8 left alone.
        foreach (var (url, accountId) in new[] { ("https://a.test/", 7), ("https://b.test/", 8) })
        {
            var crawl = new WebsiteAuditCrawl { WebsiteAuditId = 1, Url = url, GoogleAnalyticsAccountId = accountId, GoogleSearchConsoleAccountId = accountId };
            crawl.SerializedSettings = GoogleSettings(accountId).Serialize();
            _connection.Execute(SqlBuilder.Insert<WebsiteAuditCrawl>(), crawl);
        }

        // The command runs inside a transaction that is committed before the rows are read back.
        using (var transaction = _connection.BeginTransaction())
        {
            new RemoveGoogleAccountFromWebsiteAuditsCommand(7).Execute(_connection, transaction);
            transaction.Commit();
        }

        var crawls = _connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl ORDER BY Id").ToList();
        // 0 is the cleared value, checked in both id columns and in the settings deserialized from
        // each crawl.
        Assert.Equal([0, 8], crawls.Select(c => c.GoogleAnalyticsAccountId));
        Assert.Equal([0, 8], crawls.Select(c => c.GoogleSearchConsoleAccountId));
        Assert.Equal([0, 8], crawls.Select(c => WebsiteAuditCrawlSettings.Create(c).GoogleAnalyticsSettings.GoogleAccountId));

        var savedAudit = _connection.QuerySingle<WebsiteAudit>("SELECT * FROM WebsiteAudit");
        Assert.False(string.IsNullOrEmpty(savedAudit.SerializedPreAuditResults));
        // The audit's own settings are cleared as well, for both Google services.
        var auditSettings = WebsiteAuditCrawlSettings.Create(savedAudit);
        Assert.Equal(0, auditSettings.GoogleAnalyticsSettings.GoogleAccountId);
        Assert.Equal(0, auditSettings.GoogleSearchConsoleSettings.GoogleAccountId);
    }

    [Fact]
    public void NotRunningCrawlCount_LeavesOutResumingCrawls()
    {
        // Of Finished, ResumeRequested and Resuming, only one crawl is expected in the count, so
        // both resume states are left out.
        foreach (var status in new[] { WebsiteAuditorStatus.Finished, WebsiteAuditorStatus.ResumeRequested, WebsiteAuditorStatus.Resuming })
        {
            _connection.Execute("INSERT INTO WebsiteAuditCrawl (WebsiteAuditId, Url, Created, Status, Imported) VALUES (1, 'https://a.test/', '2026-01-01 00:00:00', @status, 0)", new { status = (int)status });
        }

        Assert.Equal(1, new GetWebsiteAuditCrawlsNotRunningCountQuery().Execute(_connection, null!));
    }

    [Fact]
    public void FilteredProjects_WithSeveralMatchingTags_AreListedAndCountedOnce()
    {
        // ProjectTags is created by hand because the constructor builds only the two crawl tables.
        _connection.Execute("CREATE TABLE ProjectTags (ProjectId INTEGER, Uuid TEXT, Name TEXT)");
        foreach (var name in new[] { "a", "b" })
        {
            _connection.Execute(SqlBuilder.Insert<WebsiteAudit>(), new WebsiteAudit { Name = name, Url = $"https://{name}.test/" });
        }
        // Project 1 has tags x and y, and project 2 has only x. Filtering on x and y must count
        // and list each project once, not once per matching tag.
        _connection.Execute("INSERT INTO ProjectTags (ProjectId, Name) VALUES (1, 'x'), (1, 'y'), (2, 'x')");
        var filter = new ProjectFilter { Tags = ["x", "y"] };

        Assert.Equal(2, new GetFilteredWebsiteAuditCountQuery(filter).Execute(_connection, null!));
        // The names are sorted before comparing, so the list's own order is not under test.
        Assert.Equal(["a", "b"], new FetchFilteredWebsiteAuditListQuery(filter).Execute(_connection, null!).Select(p => p.Name).Order());
    }
}
