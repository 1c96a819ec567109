/*
 * Checks two front-end behaviours: the viewport flag set by one FrontendAudit across consecutive
 * pages, and the unused-script text built when a script has no coverage data. Pages are built from
 * raw HTML through the same document wrapper the crawler uses, with or without a rendered DOM. The
 * script test works on a real SQLite file, migrated inside a temporary directory. Dispose deletes
 * that directory after clearing the connection pools.
 */
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Licensing;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// The front-end checks run per crawled page, and the unused script text the report's
/// front-end pages show.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class FrontendTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, so database files from different runs
    /// do not share a path.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-frontend-").FullName;

    public FrontendTests()
    {
        TestServices.InitStaticProvider();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// When rendered is true the HTML is stored as both the response and the rendered DOM. When it
    /// is false only the response is stored, and the page has no rendered DOM.
    /// </summary>
    private static CrawledPage Page(string html, bool rendered)
    {
        var documents = new PageHtmlDocuments(Logger.None, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: true));
        if (rendered)
        {
            documents.AddResponseAndRenderedHtml(html);
        }
        else
        {
            documents.AddResponseHtml(html);
        }

        return new CrawledPage(new Uri("https://a.test/")) { Data = new PageData { HtmlDocument = documents } };
    }

    [Fact]
    public void Page_without_a_rendered_dom_after_one_with_a_head_is_marked_missing_viewport()
    {
        // One audit instance analyses both pages, so anything it keeps from the first page, which
        // has a viewport meta tag, is still present when the second page is checked.
        var audit = new FrontendAudit();
        var configuration = new WebsiteAuditorConfiguration();
        audit.Analyze(configuration, Page("""<html><head><meta name="viewport" content="width=device-width"></head><body><p>a</p></body></html>""", rendered: true), new UrlResource());

        var urlResource = new UrlResource();
        // The second page has an empty head and no rendered DOM. It must still be flagged on its
        // own content instead of taking its result from the first page.
        audit.Analyze(configuration, Page("<html><head></head><body><p>b</p></body></html>", rendered: false), urlResource);

        Assert.True(urlResource.MissingViewport);
    }

    [Fact]
    public void Script_without_coverage_is_wholly_unused()
    {
        var path = Path.Combine(_directory, "audit.db");
        // Pooling is off and the migrations run against the file, creating the WebsiteAuditor
        // tables that the session reads.
        DatabaseMigrator.Updates(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString(), ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        var script = new ParsedScript { Id = 1, OrginalText = "function f() { return 1; }" };

        var session = new ProcessDatabaseSession(path, Logger.None);
        try
        {
            // No coverage rows exist for script 1, so the whole original text is expected back as
            // unused.
            ParsedScriptSerializer.BuildUnusedText(Logger.None, session, script, 1);
        }
        finally
        {
            // Disposing in finally releases the database file even when the build throws, so the
            // class's Dispose can remove the directory.
            session.Dispose();
        }

        Assert.Equal("function f() { return 1; }", script.UnusedText);
    }
}
