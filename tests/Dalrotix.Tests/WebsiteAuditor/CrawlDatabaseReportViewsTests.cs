/*
 * The constructor migrates a fresh SQLite file and writes four pages through
 * InsertUrlResourcesCommand in one transaction. Each test then reads that data through a report
 * query on the open connection, or first runs an update command through a ProcessDatabaseSession
 * opened on the same path and reads the changed columns back with Dapper. xUnit builds a new
 * instance for every test, so each test starts from the same four pages and may add rows or change
 * columns freely. Dispose closes the connection and deletes the file and any crawl data directory.
 */
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Cookies.Query;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv.Url;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Indexability.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability.Queries;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.International.Commands;
using Dalrotix.Core.WebsiteAuditor.International.Queries;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using Xunit;
using UriSource = Dalrotix.Core.Uris.UriSource;

namespace Dalrotix.Tests.WebsiteAuditor;

/// <summary>
/// A crawl database migrated as the crawl's own, four pages with their links and hreflang
/// annotations written by the crawler's InsertUrlResourcesCommand, then read back by the queries
/// behind the links, indexability and international report views.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class CrawlDatabaseReportViewsTests : IDisposable
{
    /// <summary>
    /// Home is the root at depth 0. German, Private and Old sit at depth 1, and Outside is on
    /// another host.
    /// </summary>
    private const string Home = "https://a.test/", German = "https://a.test/de/", Private = "https://a.test/private", Old = "https://a.test/old", Outside = "https://out.test/";

    /// <summary>
    /// The GUID in the name gives every test instance its own database file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"dalrotix-views-{Guid.NewGuid():N}.db");
    private readonly SqliteConnection _connection;
    /// <summary>
    /// The same crawl object is passed to the insert command and the exports. DataDirectoryPath
    /// stays null except in the export test that sets it.
    /// </summary>
    private readonly WebsiteAuditCrawl _crawl = new() { Id = 1, Url = Home, Settings = new WebsiteAuditCrawlSettings { DoInternationalAnalysis = true }, VersionMajor = 10 };

    public CrawlDatabaseReportViewsTests()
    {
        TestServices.InitStaticProvider();

        // With pooling off, disposing the connection really closes the file, so File.Delete in
        // Dispose does not find it still open.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false }.ToString();
        // The schema comes from migrations, as the crawl's own database would, not from the row
        // class.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        _connection = new SqliteConnection(connectionString);
        _connection.Open();

        // Home links to the German page, to a nofollowed private page and out of the site; the
        // German page links home. Home and the German page annotate each other with hreflang.
        var urls = new List<UrlResource>
        {
            Page(Home, 0, IndexableStatus.Indexable, "en",
                [LinkTo(Home, German, "Deutsch"), LinkTo(Home, Private, "Members", nofollow: true), LinkTo(Home, Outside, "Partner", external: true)],
                [Hreflang(Home, Home, "en"), Hreflang(Home, German, "de")]),
            Page(German, 1, IndexableStatus.Indexable, "de-DE", [LinkTo(German, Home, "Home")], [Hreflang(German, Home, "en"), Hreflang(German, German, "de")]),
            Page(Private, 1, IndexableStatus.Noindex, null, [], []),
            Page(Old, 1, IndexableStatus.Redirects, null, [], [], status: 301, crawlStatus: CrawlStatus.Redirect),
        };

        // The insert is committed before any test runs, so sessions opened later on the same file
        // see the rows.
        using var transaction = _connection.BeginTransaction();
        // With ThrowOnUrlResourceInsertFailure set, a failed insert throws and the constructor
        // fails, instead of tests running against partly written data.
        new InsertUrlResourcesCommand(_crawl, urls, null, Logger.None) { ThrowOnUrlResourceInsertFailure = true }.Execute(_connection, transaction);
        transaction.Commit();
    }

    public void Dispose()
    {
        // The connection must be closed before the file can be deleted.
        _connection.Dispose();
        File.Delete(_path);
        // Only the export test sets DataDirectoryPath, so the directory exists only after that
        // test.
        if (_crawl.DataDirectoryPath != null) Directory.Delete(_crawl.DataDirectoryPath, true);
    }

    /// <summary>
    /// string.GetHashCode is randomised per process, so the hashes differ between runs. They match
    /// within one run, and every row is written and read in the same process, so the queries still
    /// join correctly.
    /// </summary>
    private static long Hash(string url) => url.GetHashCode();

    /// <summary>
    /// Depth 0 marks the root, which is why its UrlSource is Root and every deeper page's is
    /// Anchor.
    /// </summary>
    private static UrlResource Page(string url, int depth, IndexableStatus indexable, string? htmlLanguage, List<Link> links, List<HreflangAnnotation> hreflangs,
        int status = 200, CrawlStatus crawlStatus = CrawlStatus.Success)
    {
        var page = new UrlResource(url)
        {
            WebsiteAuditCrawlId = 1, UrlHash = Hash(url), UrlType = UrlType.Internal, HttpStatus = status, CrawlStatus = crawlStatus,
            Depth = depth, ContentType = ContentType.HTML, CrawlSource = CrawlSource.Crawler, UrlSource = depth == 0 ? UriSource.Root : UriSource.Anchor, Host = "a.test",
            IndexableStatus = indexable, HtmlLanguage = htmlLanguage, Links = links,
        };
        // HreflangsAnnotations is filled after construction because it is added to with AddRange
        // rather than set in the initializer.
        page.HreflangsAnnotations.AddRange(hreflangs);
        return page;
    }

    private static Link LinkTo(string from, string href, string text, bool nofollow = false, bool external = false)
    {
        // ParentUrlHash is the hash of the linking page. The incoming-links query finds links by
        // it, and the outgoing query by the target's hash.
        var link = new Link
        {
            Href = href, HrefHash = Hash(href), ReferringUrl = from, ParentUrlHash = Hash(from), AnchorText = text,
            IsInternal = !external, IsNofollow = nofollow, Insert = true, Location = LinkLocation.Content,
        };
        link.BuildHashesFast(null!, "body > a");
        return link;
    }

    /// <summary>
    /// OnPage is read back as the display text "On Page" by the outgoing hreflang query.
    /// </summary>
    private static HreflangAnnotation Hreflang(string from, string url, string language) => new()
    {
        WebsiteAuditCrawlId = 1, ParentUrlHash = Hash(from), Url = url, UrlHash = Hash(url), UrlHreflang = language, Type = HreflangType.OnPage,
    };

    [Fact]
    public void Links_view_lists_each_pages_outgoing_internal_and_external_links_and_its_incoming_links()
    {
        // The third argument picks the kind: false gives internal links, true gives external
        // links, and null gives both, as the null call below shows.
        var internalLinks = new FetchOutgoingLinksQuery(_crawl, Hash(Home), false).Execute(_connection, null!);
        var externalLinks = new FetchOutgoingLinksQuery(_crawl, Hash(Home), true).Execute(_connection, null!);

        // HttpStatus is the linked page's own status; German and Private were both written with
        // 200. IsNofollow == true turns null into false.
        Assert.Equal([(German, "Deutsch", 200, false), (Private, "Members", 200, true)],
            internalLinks.Select(l => (l.Href, l.AnchorText, l.HttpStatus, l.IsNofollow == true)));
        Assert.Equal([Outside], externalLinks.Select(l => l.Href));
        // Without a refiner (the "all outgoing links" view and the page's outgoing links export) both kinds come back.
        Assert.Equal([German, Private, Outside], new FetchOutgoingLinksQuery(_crawl, Hash(Home), null).Execute(_connection, null!).Select(l => l.Href));

        // The German page is linked from home only; home from the German page only.
        Assert.Equal([Home], new FetchIncomingLinksQuery(_crawl, Hash(German)).Execute(_connection, null!).Select(l => l.Href));
        // Only German links to Home, so Home has exactly one incoming link.
        Assert.Equal([German], new FetchIncomingLinksQuery(_crawl, Hash(Home)).Execute(_connection, null!).Select(l => l.Href));
    }

    [Fact]
    public void Redirect_view_ends_a_chain_longer_than_the_loaded_hops_at_the_last_hop_found()
    {
        // r1 -> r2 -> r3 -> final; r1 is read in an earlier id window than the rest, so only r2 and r3 are loaded for it.
        string[] chain = ["https://a.test/r1", "https://a.test/r2", "https://a.test/r3", "https://a.test/final"];
        // Ids work out to r1 = 100, r2 = 10101, r3 = 10102 and final = 10103, so r1 falls in a
        // different id window from the rest of its chain.
        foreach (var (url, id, index) in chain.Select((url, i) => (url, i == 0 ? 100 : 10100 + i, i)))
        {
            var last = index == chain.Length - 1;
            // Only the last URL has no RedirectUrlHash, so the chain ends there.
            _connection.Execute("INSERT INTO UrlResource (Id, Url, UrlHash, RedirectUrlHash, CrawlStatus, HttpStatus, WebsiteAuditCrawlId) VALUES (@id, @url, @hash, @next, @status, @http, 1)",
                new { id, url, hash = Hash(url), next = last ? (long?)null : Hash(chain[index + 1]), status = (int)(last ? CrawlStatus.Success : CrawlStatus.Redirect), http = last ? 200 : 301 });
        }

        // The session is disposed right after the command so its connection is closed before the
        // test connection reads the result.
        var session = new ProcessDatabaseSession(_path, Logger.None);
        session.ExecuteCommand(new UpdateRedirectUrlStatusCommand(1, (_, _, _, _) => { }, CancellationToken.None));
        session.Dispose();

        var first = _connection.QuerySingle<(string FinalRedirectUrl, int FinalRedirectUrlStatusCode)>(
            "SELECT FinalRedirectUrl, FinalRedirectUrlStatusCode FROM UrlResource WHERE Id = 100");
        // r1 ends at r3 with r3's 301, not at final: the chain stops at the last hop found.
        Assert.Equal(("https://a.test/r3", 301), first);
    }

    [Fact]
    public void Redirect_view_flags_a_single_redirect_that_only_adds_a_trailing_slash_or_changes_case()
    {
        // Each source redirects once to a page that does not redirect further.
        (string From, string To)[] redirects = [("https://a.test/slash", "https://a.test/slash/"), ("https://a.test/Case", "https://a.test/case")];
        // Each redirect source gets an even id (200, 202) and its target the next odd id (201,
        // 203).
        foreach (var (from, to, id) in redirects.Select((r, i) => (r.From, r.To, 200 + 2 * i)))
        {
            // Each source points at its target through RedirectUrlHash; the target row has none,
            // so it does not redirect further.
            _connection.Execute("INSERT INTO UrlResource (Id, Url, UrlHash, RedirectUrlHash, CrawlStatus, HttpStatus, WebsiteAuditCrawlId) VALUES (@id, @from, @hash, @next, 2, 301, 1)",
                new { id, from, hash = Hash(from), next = Hash(to) });
            _connection.Execute("INSERT INTO UrlResource (Id, Url, UrlHash, CrawlStatus, HttpStatus, WebsiteAuditCrawlId) VALUES (@id, @to, @hash, 1, 200, 1)",
                new { id = id + 1, to, hash = Hash(to) });
        }

        var session = new ProcessDatabaseSession(_path, Logger.None);
        session.ExecuteCommand(new UpdateRedirectUrlStatusCommand(1, (_, _, _, _) => { }, CancellationToken.None));
        session.Dispose();

        // Row 200 (/slash to /slash/) must be flagged only for the trailing slash, and row 202
        // (/Case to /case) only for the case change.
        Assert.Equal([(true, (bool?)null), (null, true)], _connection.Query<(bool? TrailingSlash, bool? Case)>(
            "SELECT RedirectTrailingSlashMistmatch, RedirectCaseNormalisation FROM UrlResource WHERE Id IN (200, 202) ORDER BY Id"));
    }

    [Fact]
    public void Isolated_view_keeps_the_reason_of_a_page_classified_in_an_earlier_id_window()
    {
        // c is found only through a canonical; p, in the next id window, only through a redirect, and it links to c.
        foreach (var (id, url, parent, outgoing, source) in new[] { (100, "https://a.test/c", "https://a.test/p", 0, UriSource.CanonicalLinkResponse), (30_100, "https://a.test/p", "", 1, UriSource.Redirect) })
        {
            // Ids 100 and 30_100 put the two pages in different id windows. p has parent hash 0,
            // and c names p as its parent.
            _connection.Execute("INSERT INTO UrlResource (Id, Url, UrlHash, ParentUrlHash, UrlType, CrawlStatus, ContentType, InternalFollowInlinkCount, OutgoingLinkCount, CrawlSource, UrlSource) VALUES (@id, @url, @hash, @parent, 0, 1, 1, 0, @outgoing, 0, @source)",
                new { id, url, hash = Hash(url), parent = parent == "" ? 0 : Hash(parent), outgoing, source });
        }

        var session = new ProcessDatabaseSession(_path, Logger.None);
        session.ExecuteCommand(new UpdateIsolatedUrlsCommand(1, (_, _, _, _) => { }, CancellationToken.None));
        session.Dispose();

        // c keeps FoundViaCanonical even though p, handled in a later window, links to it.
        Assert.Equal(IsolatedReason.FoundViaCanonical, (IsolatedReason)_connection.ExecuteScalar<int>("SELECT IsolatedReason FROM UrlResource WHERE Id = 100"));
    }

    [Fact]
    public void Cookies_view_counts_a_cookie_the_site_scopes_to_its_own_domain_as_first_party()
    {
        var configuration = new WebsiteAuditorConfiguration();
        configuration.Init("https://www.a.test/");
        using var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("") };
        response.Headers.Add("Set-Cookie", "session=1; Domain=.a.test; Path=/");
        var page = new CrawledPage(new Uri(Home)) { HttpWebResponse = new HttpClientResponseWrapper(response) };

        var session = new ProcessDatabaseSession(_path, Logger.None);
        var jar = new CookieInfoJar(configuration);
        // Fill loads what is already stored, Collect reads the page's Set-Cookie headers, and Save
        // writes them back; the test keeps this order.
        jar.Fill(session);
        jar.Collect(page);
        jar.Save(session);
        var cookie = Assert.Single(session.Query(new FetchCookiesQuery()));
        session.Dispose();

        // The cookie keeps the domain it was set with and counts as first party.
        Assert.Equal((".a.test", false), (cookie.Domain, cookie.ThirdParty));
    }

    [Fact]
    public void Indexability_view_counts_internal_html_pages_by_indexable_status()
    {
        // Of the constructor's four pages, Home and German are Indexable, Private is Noindex and
        // Old is Redirects.
        var byStatus = new FetchIndexationStatusAggregateQuery().Execute(_connection, null!).ToDictionary(i => i.Name, i => i.Count);
        var indexable = new FetchIndexableAggregateQuery().Execute(_connection, null!).ToDictionary(i => i.Name, i => i.Count);

        Assert.Equal(new Dictionary<string, int> { ["Indexable"] = 2, ["Noindex"] = 1, ["Redirects"] = 1 }, byStatus);
        // Not Indexable = Private (noindex) + Old (redirect) = 2.
        Assert.Equal(new Dictionary<string, int> { ["Indexable"] = 2, ["Not Indexable"] = 2 }, indexable);
    }

    [Fact]
    public void International_view_reads_outgoing_and_incoming_hreflang_and_counts_html_languages()
    {
        var outgoing = new OutgoingHreflangByUrlHashQuery(1, Hash(Home)).Execute(_connection, null!);
        // Home annotates itself as "en" and German as "de". Both targets were written with status
        // 200 on host a.test.
        Assert.Equal([(Home, "en", 200, "a.test"), (German, "de", 200, "a.test")], outgoing.Select(h => (h.Url, h.Hreflang, h.HttpStatus, h.Host)));
        Assert.All(outgoing, h => Assert.Equal("On Page", h.Type));

        var incoming = new IncomingHreflangByUrlHashQuery(1, Hash(German)).Execute(_connection, null!);
        // Both Home and German annotate German. The order of the rows is not fixed, so the URLs
        // are sorted before comparing.
        Assert.Equal([Home, German], incoming.Select(h => h.Url).Order());
        // Every annotation pointing at German uses "de", and German is Indexable.
        Assert.All(incoming, h => Assert.Equal(("de", "Indexable"), (h.Hreflang, h.IndexableStatus)));

        // Only crawled HTML pages count; the redirect is not one.
        var languages = new HtmlLangCountAggregateQuery().Execute(_connection, null).ToDictionary(i => i.Name, i => i.Count);
        // Private has no HtmlLanguage, so it counts as Not Set. Old is a redirect and is left out,
        // as the comment above says.
        Assert.Equal(new Dictionary<string, int> { ["Not Set"] = 1, ["de-DE"] = 1, ["en"] = 1 }, languages);

        // The statistics step marks the pages with hreflang, as the report's counts read them through the crawl's session.
        var session = new ProcessDatabaseSession(_path, Logger.None);
        // The update command must run before the count queries, because they read what it writes.
        session.ExecuteCommand(new UpdateUrlHreflangInformationCommand(1, (_, _, _, _) => { }, CancellationToken.None));
        var annotated = session.Query(new UrlsWithHreflangAnnotationsCountQuery()).ToDictionary(i => i.Name, i => i.Count);
        // Found = Home and German, the two pages that carry annotations.
        Assert.Equal(new Dictionary<string, int> { ["Found"] = 2, ["Missing"] = 0 }, annotated);
        Assert.Equal([("a.test", 2)], session.Query(new HreflangHostCountAggregateQuery()).Select(i => (i.Name, i.Count)));
        session.Dispose();
    }

    [Fact]
    public void Hreflang_statistics_keep_the_figures_of_a_page_canonicalised_to_itself()
    {
        // Home is marked as canonicalised to itself before the command runs, and its hreflang
        // figures must survive the update.
        _connection.Execute("UPDATE UrlResource SET CanonicalStatus = @ToSelf WHERE Url = @Home", new { ToSelf = (int)CanonicalStatus.ToSelf, Home });

        var session = new ProcessDatabaseSession(_path, Logger.None);
        session.ExecuteCommand(new UpdateUrlHreflangInformationCommand(1, (_, _, _, _) => { }, CancellationToken.None));
        session.Dispose();

        var home = _connection.QuerySingle<(string Hreflang, int OutgoingHreflangCount)>("SELECT Hreflang, OutgoingHreflangCount FROM UrlResource WHERE Url = @Home", new { Home });
        Assert.NotNull(home.Hreflang);
        Assert.NotEqual(0, home.OutgoingHreflangCount);
    }

    [Fact]
    public void Missing_hreflang_counts_leave_out_pages_that_are_not_indexable()
    {
        // Home and the noindexed private page carry "en"; of the two indexable pages only the German one misses it.
        _connection.Execute("UPDATE UrlResource SET Hreflang = 'en' WHERE Url IN (@Home, @Private)", new { Home, Private });

        var missing = new UrlsWithMissingHreflangCountsQuery().Execute(_connection, null!);

        // Home and Private both carry "en", but Private is noindex and is not counted; German is
        // indexable and lacks "en", so the count is 1.
        Assert.Equal(1, missing.Single(i => i.Name == "en").Count);
    }

    [Fact]
    public void Status_by_depth_rows_carry_their_depth()
    {
        var rows = new HttpStatusAggregateByDepthQuery(1).Execute(_connection, null!);

        // Depth 0 has Home with 200. Depth 1 has German and Private with 200 and Old with 301. The
        // rows are sorted so their query order does not matter.
        Assert.Equal([(0, "200", 1), (1, "200", 2), (1, "301", 1)], rows.Select(r => (r.Depth, r.Name, r.Count)).Order());
    }

    [Fact]
    public void First_meaningful_paint_chart_has_a_category_for_each_depth_slot()
    {
        // Every row gets a value, so both depths 0 and 1 have data and appear as categories.
        _connection.Execute("UPDATE UrlResource SET FirstMeaningfulPaintSpeed = 1");

        var chart = new FirstMeaningfulPaintAggregateQuery().Execute(_connection, null!);

        Assert.Equal(["0", "1"], chart.Categories);
    }

    [Fact]
    public void Outgoing_links_export_of_a_root_on_another_host_is_not_the_home_pages_file()
    {
        // The export writes its file under this directory, and Dispose deletes it afterwards.
        _crawl.DataDirectoryPath = Path.Combine(Path.GetTempPath(), $"dalrotix-views-{Guid.NewGuid():N}");
        // The extra row for Outside, on host out.test, is the root of the second export; it has no
        // outgoing links in the data.
        _connection.Execute("INSERT INTO UrlResource (Url, UrlHash, UrlType, Host) VALUES (@Outside, @hash, 1, 'out.test')", new { Outside, hash = Hash(Outside) });
        // Rows get their ids from the database, so they are looked up by URL.
        long Id(string url) => _connection.ExecuteScalar<long>("SELECT Id FROM UrlResource WHERE Url = @url", new { url });
        var session = new ProcessDatabaseSession(_path, Logger.None);

        var home = new UrlOutgoingLinksExport(_crawl, session, Id(Home)).Export();
        var outside = new UrlOutgoingLinksExport(_crawl, session, Id(Outside)).Export();
        session.Dispose();

        // The two exports must go to different files, not both to Home's.
        Assert.NotEqual(home, outside);
        Assert.Contains(German, File.ReadAllText(home));
        Assert.DoesNotContain(German, File.ReadAllText(outside));
    }

    [Fact]
    public void Links_exports_to_a_string_or_stream_without_a_file_export_first_list_the_pages_links()
    {
        var homeId = _connection.ExecuteScalar<long>("SELECT Id FROM UrlResource WHERE Url = @Home", new { Home });
        var session = new ProcessDatabaseSession(_path, Logger.None);

        // ExportToString and ExportToStream are called without an earlier Export(), so they must
        // build the content themselves.
        var outgoing = new UrlOutgoingLinksExport(_crawl, session, homeId).ExportToString();
        using var incoming = new UrlIncomingLinksExport(_crawl, session, homeId).ExportToStream();
        var incomingText = incoming.ReadToEnd();
        session.Dispose();

        Assert.Contains(German, outgoing);
        // German links to Home, so it is listed among Home's incoming links.
        Assert.Contains(German, incomingText);
    }
}
