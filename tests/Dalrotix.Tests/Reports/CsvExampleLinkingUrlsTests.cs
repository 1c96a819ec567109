/*
 * Migrates a new crawl database in a temporary directory, inserts one page that links to a second
 * page, and calls AddExampleLinkingUrlsToBuffer through a minimal CsvExportBase subclass. Given
 * the hash of the link target, the buffer must start with the quoted URL of the page holding the
 * link, followed by its anchor text. Dispose releases the database session, clears SQLite
 * connection pools and deletes the directory, in that order, so that no open handle stands in the
 * way of the delete.
 */
using System.Text;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Reports;

/// <summary>
/// The example links a CSV hint export adds after a URL, read from a migrated crawl database.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class CsvExampleLinkingUrlsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, so the database file is never shared between
    /// tests.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-csv-links-").FullName;
    private ProcessDatabaseSession? _session;

    public void Dispose()
    {
        _session?.Dispose();
        // Clearing the pools releases any pooled connection that still holds the database file
        // before the directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Exists only to reach the inherited AddExampleLinkingUrlsToBuffer. The three export entry
    /// points are abstract in the base class, and the test never calls them.
    /// </summary>
    private sealed class LinksExport(WebsiteAuditCrawl crawl, ProcessDatabaseSession session) : CsvExportBase(crawl, session)
    {
        public override string Export() => throw new NotSupportedException();
        public override string ExportToString() => throw new NotSupportedException();
        public override StreamReader ExportToStream() => throw new NotSupportedException();
    }

    [Fact]
    public void Linking_example_names_the_page_the_link_is_on()
    {
        TestServices.InitStaticProvider();
        var path = Path.Combine(_directory, "audit.db");
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // Applies the WebsiteAuditor migrations, so the UrlResource and Link tables exist with
        // their real schema.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Execute("INSERT INTO UrlResource (UrlHash, Url) VALUES (1, 'https://a.test/from'), (2, 'https://a.test/to')");
            // The link's HrefHash 2 is the target page and its ParentUrlHash 1 is the page the
            // link sits on. Its anchor text is "go".
            connection.Execute("INSERT INTO Link (Href, HrefHash, ParentUrlHash, AnchorText, IsNofollow, Location, IsImage) VALUES ('https://a.test/to', 2, 1, 'go', 0, 0, 0)");
        }

        _session = new ProcessDatabaseSession(path, Logger.None);
        var buffer = new StringBuilder();
        // The hash passed in is 2, the target page. The example written out must therefore name
        // page 1, the page that holds the link.
        new LinksExport(new WebsiteAuditCrawl { Id = 1 }, _session).AddExampleLinkingUrlsToBuffer(buffer, 2);

        Assert.StartsWith("\"https://a.test/from\"" + CsvExportBase.Separator + "\"go\"", buffer.ToString());
    }
}
