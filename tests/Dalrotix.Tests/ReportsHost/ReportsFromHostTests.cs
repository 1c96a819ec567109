/*
 * Exercises the program's report, explorer, compare and export endpoints over HTTP against the two
 * crawls that TwoCrawlsHost writes, and checks each answer against that fixture's FirstPages and
 * SecondPages. The first crawl has four pages (two 200s, one 404, one 301) and the second has
 * three 200s, and every expected count follows from those arrays. Plain queries go through the
 * fixture's GetJsonAsync and PostJsonAsync, which assert a success status and return a cloned root
 * element. Exports go through ExportAsync, which waits on the SignalR hub for the file path,
 * downloads the file via GetExport, and hands the bytes back to be parsed as xlsx, CSV or zipped
 * XML.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using ClosedXML.Excel;
using CsvHelper;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor.Exports.Csv;
using Dalrotix.Tests.Start;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Dalrotix.Tests.ReportsHost;

/// <summary>
/// Reports, explorer, compare and exports answered by the running program from the two crawls of
/// <see cref="TwoCrawlsHost"/>; every number is the one the crawl databases hold.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class ReportsFromHostTests(TwoCrawlsHost crawls) : IClassFixture<TwoCrawlsHost>
{
    [Fact]
    public async Task Reports_count_internal_urls_by_status_and_links_and_read_the_root_url()
    {
        var statuses = await crawls.GetJsonAsync($"WebsiteAuditorReportInternal/FetchHttpStatusAggregate?websiteAuditCrawlId={crawls.FirstCrawlId}");
        // ToDictionary throws on a repeated status name, so a duplicated bucket fails here rather
        // than being merged.
        var counts = statuses.EnumerateArray().ToDictionary(e => e.GetProperty("name").GetString()!, e => e.GetProperty("count").GetInt32());
        // From FirstPages the statuses 200, 200, 404 and 301 give two 200s and one each of 301 and
        // 404.
        Assert.Equal(new Dictionary<string, int> { ["200"] = 2, ["301"] = 1, ["404"] = 1 }, counts);

        // The home page links to every other page of its crawl, all followed.
        var links = await crawls.GetJsonAsync($"WebsiteAuditorReportLinks/InternalFollowNofollowAggregate?websiteAuditCrawlId={crawls.SecondCrawlId}");
        // This reads only the first entry. The fixture gives the home page one link to each
        // non-root page, so the second crawl has 3 - 1 = 2 followed links.
        Assert.Equal(("Follow", TwoCrawlsHost.SecondPages.Length - 1), (links[0].GetProperty("name").GetString(), links[0].GetProperty("count").GetInt32()));

        var root = await crawls.GetJsonAsync($"WebsiteAuditorReport/GetRootURL?websiteAuditCrawlId={crawls.SecondCrawlId}");
        // The root row is the page whose path is empty, so its URL is Site itself.
        Assert.Equal(TwoCrawlsHost.Site, root.GetProperty("url").GetString());
        Assert.Equal("Home", root.GetProperty("title").GetString());

        // An unknown crawl is not found.
        Assert.Equal(HttpStatusCode.NotFound, (await crawls.Host.Http.GetAsync("WebsiteAuditorReport/GetRootURL?websiteAuditCrawlId=999")).StatusCode);
    }

    [Fact]
    public async Task Explorer_counts_and_lists_the_internal_urls_of_each_crawl()
    {
        var first = await crawls.PostJsonAsync("WebsiteAuditorReportExplorer/QueryCount", new { websiteAuditCrawlId = crawls.FirstCrawlId, type = "Internal" });
        var second = await crawls.PostJsonAsync("WebsiteAuditorReportExplorer/QueryCount", new { websiteAuditCrawlId = crawls.SecondCrawlId, type = "Internal" });
        // The first crawl's internal total is 4 (the 404 and 301 count too), and the second
        // crawl's is 3.
        Assert.Equal(TwoCrawlsHost.FirstPages.Length, first.GetProperty("total").GetInt32());
        Assert.Equal(TwoCrawlsHost.SecondPages.Length, second.GetProperty("total").GetInt32());

        // A page size of 50 fits all three rows of the second crawl on one page.
        var page = await crawls.PostJsonAsync("WebsiteAuditorReportExplorer/Query", new { websiteAuditCrawlId = crawls.SecondCrawlId, type = "Internal", pageIndex = 1, pageSize = 50 });
        var table = page.GetProperty("ids").GetString()!;
        // The answer's "ids" is one string, so these checks are substring searches. "missing"
        // exists only in the first crawl.
        Assert.Contains(TwoCrawlsHost.Site + "new", table);
        Assert.DoesNotContain(TwoCrawlsHost.Site + "missing", table);
    }

    [Fact]
    public async Task Compare_lists_both_finished_crawls_of_the_project()
    {
        var crawlsForCompare = await crawls.GetJsonAsync($"WebsiteAuditor/GetWebsiteAuditCrawlsForCompare?websiteAuditId={crawls.ProjectId}");
        // The ids are sorted before comparing, so this passes only while FirstCrawlId is smaller
        // than SecondCrawlId.
        Assert.Equal([crawls.FirstCrawlId, crawls.SecondCrawlId], crawlsForCompare.EnumerateArray().Select(c => c.GetProperty("id").GetInt64()).Order());

        // Only the body is read here; the status code of CompareCrawls is not asserted.
        var html = await (await crawls.Host.Http.PostAsJsonAsync("WebsiteAuditor/CompareCrawls",
            new { websiteAuditCrawlIdOne = crawls.FirstCrawlId, websiteAuditCrawlIdTwo = crawls.SecondCrawlId })).Content.ReadAsStringAsync();
        Assert.Contains("Audit One", html);
        Assert.Contains("Audit Two", html);
    }

    [Fact]
    public async Task Exports_report_their_files_on_the_hub_and_GetExport_serves_them()
    {
        // The second crawl has the structured-data columns; each value sits under its own header.
        var titles = TwoCrawlsHost.SecondPages.ToDictionary(p => TwoCrawlsHost.Site + p.Path, p => p.Title!);
        var xlsx = await ExportAsync(() => crawls.GetJsonAsync($"WebsiteAuditorExports/AllInternalUrlsExport?websiteAuditCrawlId={crawls.SecondCrawlId}"));
        using (var workbook = new XLWorkbook(new MemoryStream(xlsx)))
        {
            var sheet = workbook.Worksheet("Internal URLs");
            // The header row is mapped to column numbers, so the check holds wherever the
            // structured-data columns push URL and Title.
            var column = sheet.Row(1).CellsUsed().ToDictionary(c => c.GetString(), c => c.Address.ColumnNumber);
            // A set of (URL, Title) pairs ignores row order, but it also hides repeated rows.
            var rows = sheet.RowsUsed().Skip(1).Select(r => (r.Cell(column["URL"]).GetString(), r.Cell(column["Title"]).GetString())).ToHashSet();
            Assert.Equal(titles.Select(t => (t.Key, t.Value)).ToHashSet(), rows);
        }

        var csv = await ExportAsync(() => crawls.GetJsonAsync($"WebsiteAuditorExports/UrlsExport?websiteAuditCrawlId={crawls.SecondCrawlId}&reportQueryType=Internal"));
        using (var reader = new CsvReader(new StreamReader(new MemoryStream(csv)), CultureInfo.InvariantCulture))
        {
            // CsvHelper needs Read followed by ReadHeader before GetField can look fields up by
            // header name.
            reader.Read();
            reader.ReadHeader();
            var rows = new Dictionary<string, string>();
            while (reader.Read())
            {
                // Add throws on a repeated URL, so a duplicated row fails the test.
                rows.Add(reader.GetField("URL")!, reader.GetField("Title")!);
            }

            Assert.Equal(titles, rows);
        }

        // The XML sitemap of the first crawl holds its indexable HTML pages only (not the 404 or the 301).
        var zip = await ExportAsync(() => crawls.PostJsonAsync("WebsiteAuditorExports/XmlSitemap", new { websiteAuditCrawlId = crawls.FirstCrawlId }));
        using (var archive = new ZipArchive(new MemoryStream(zip)))
        {
            // Matching on LocalName ignores the sitemap namespace, and every zip entry is read, so
            // a split sitemap is still covered.
            var locations = archive.Entries.SelectMany(e => XDocument.Load(e.Open()).Descendants().Where(x => x.Name.LocalName == "loc").Select(x => x.Value)).ToHashSet();
            // Only the status-200 pages of FirstPages are expected: home and /a.
            Assert.Equal(Urls(TwoCrawlsHost.FirstPages.Where(p => p.Status == 200).ToArray()), locations);
        }

        // A path outside the program's data folders is refused; cancelling with nothing running answers true.
        Assert.Equal(HttpStatusCode.Forbidden, (await crawls.Host.Http.GetAsync("WebsiteAuditorExports/GetExport?path=" + Uri.EscapeDataString("/etc/passwd"))).StatusCode);
        // CancelExport answers a JSON boolean.
        Assert.True((await crawls.GetJsonAsync("WebsiteAuditorExports/CancelExport")).GetBoolean());
    }

    [Fact]
    public async Task Explorer_xml_sitemap_holds_the_explorers_urls_with_the_priorities_asked_for_by_depth()
    {
        var zip = await ExportAsync(() => crawls.PostJsonAsync("WebsiteAuditorExports/ExplorerXmlSitemap",
            new { websiteAuditCrawlId = crawls.SecondCrawlId, type = "Internal", includePriorityTag = true, urlDepthPriorities = new[] { 0.8m, 0.3m } }));

        using var archive = new ZipArchive(new MemoryStream(zip));
        // Each child of a document root is one url element. Single throws if a loc or priority is
        // missing or repeated.
        var urls = archive.Entries.SelectMany(e => XDocument.Load(e.Open()).Root!.Elements())
            .ToDictionary(u => u.Elements().Single(x => x.Name.LocalName == "loc").Value, u => u.Elements().Single(x => x.Name.LocalName == "priority").Value);
        // Priorities are compared as text, so "0.80" would not match "0.8".
        Assert.Equal(TwoCrawlsHost.SecondPages.ToDictionary(p => TwoCrawlsHost.Site + p.Path, p => p.Path == "" ? "0.8" : "0.3"), urls);
    }

    // One group per hint section with the crawl's count on each entry; an entry with no URLs is disabled.
    // The rendered-versus-response group is for browser crawls only and the links group is never shown.
    [Fact]
    public async Task Quick_links_menu_lists_the_hint_groups_with_each_crawls_counts()
    {
        var first = await QuickLinksAsync(crawls.FirstCrawlId);
        var second = await QuickLinksAsync(crawls.SecondCrawlId);

        Assert.Contains("<span class=\"text\">Internal URLs</span>", first);
        // The first crawl has 4 internal URLs and 1 not-found URL, while the second has 3 and 0.
        Assert.Contains(QuickLink("InternalUrls", 4), first);
        Assert.Contains(QuickLink("InternalNotFoundUrls", 1), first);
        Assert.Contains(QuickLink("InternalUrls", 3), second);
        // With a count of 0, QuickLink expects the disabled class on the item.
        Assert.Contains(QuickLink("InternalNotFoundUrls", 0), second);
        Assert.DoesNotContain("Rendered vs Response", first);
        Assert.DoesNotContain("<span class=\"text\">Links</span>", first);
    }

    // The export's row per crawl of the project holds a column per hint the column order lists, in its
    // order, with that crawl's count.
    [Fact]
    public async Task Historical_hint_export_has_a_column_per_listed_hint_with_each_crawls_figures()
    {
        var csv = await ExportAsync(() => crawls.GetJsonAsync($"WebsiteAuditorExports/HistoricalHintDataExport?websiteAuditCrawlId={crawls.SecondCrawlId}"));
        using var reader = new CsvReader(new StreamReader(new MemoryStream(csv)), CultureInfo.InvariantCulture);
        var rows = new List<string[]>();
        while (reader.Read())
        {
            // Without ReadHeader, Parser.Record returns raw fields, so rows[0] is the header row,
            // rows[1] the first crawl and rows[2] the second.
            rows.Add(reader.Parser.Record!);
        }

        // Every hint the order lists has its column (those of the performance insights only once a crawl collected them).
        var listed = HistoricalHintDataExport.ColumnOrder.Value.Where(id => !HintsClient.Hints.Single(h => h.Id == id).RequiresPerformanceInsights).ToList();
        // The expected 3 rows are one header plus one per crawl. Only non-empty header cells are
        // counted.
        Assert.Equal((3, 3 + listed.Count), (rows.Count, rows[0].Count(title => title.Length > 0)));
        Assert.Equal(["Project", "URL", "Audit Date"], rows[0].Take(3));
        // Hint columns start after the three fixed columns, in ColumnOrder order.
        string Column(string[] row, string id) => row[3 + listed.IndexOf(id)];
        Assert.Equal(("Internal URLs", "Internal not found URLs"), (Column(rows[0], "InternalUrls"), Column(rows[0], "InternalNotFoundUrls")));
        Assert.Equal(("4", "1"), (Column(rows[1], "InternalUrls"), Column(rows[1], "InternalNotFoundUrls")));
        Assert.Equal(("3", "0"), (Column(rows[2], "InternalUrls"), Column(rows[2], "InternalNotFoundUrls")));
    }

    // The section's workbook lists each of its hints with the crawl's count.
    [Fact]
    public async Task Hint_section_export_serves_the_sections_hints_with_the_crawls_counts()
    {
        var xlsx = await ExportAsync(() => crawls.GetJsonAsync($"WebsiteAuditorExports/HintSectionExport?websiteAuditCrawlId={crawls.SecondCrawlId}&name=Internal%20URLs"));

        using var workbook = new XLWorkbook(new MemoryStream(xlsx));
        // Column 2 holds the hint title and column 1 its count. Keying by title makes a duplicate
        // title throw.
        var rows = workbook.Worksheet("Internal URLs Hints").RowsUsed().Skip(1).ToDictionary(r => r.Cell(2).GetString(), r => r.Cell(1).GetString());
        // The second crawl has 3 internal URLs.
        Assert.Equal("3", rows[HintsClient.Hints.Single(h => h.Id == "InternalUrls").Title]);
    }

    private async Task<string> QuickLinksAsync(long crawlId)
    {
        var response = await crawls.Host.Http.GetAsync($"WebsiteAuditorReport/GetQuickLinksMenu?websiteAuditCrawlId={crawlId}");
        // The status is asserted before the body is read, so an error page never reaches the
        // Contains checks.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The interpolation leaves a space before " disabled", so QuickLink("InternalNotFoundUrls", 0)
    /// yields class "item  disabled" with two spaces, and a non-zero count yields "item " with a
    /// trailing space. The expected text must match the served markup exactly.
    /// </summary>
    private static string QuickLink(string hintId, int count) =>
        $"<div class=\"item {(count == 0 ? " disabled" : string.Empty)}\" ng-click=\"viewHintUrls('{hintId}')\">{HintsClient.Hints.Single(h => h.Id == hintId).Title} ({count})</div>";

    private static HashSet<string> Urls((string Path, int Status, string? Title)[] pages) => pages.Select(p => TwoCrawlsHost.Site + p.Path).ToHashSet();

    /// <summary>
    /// Starts an export as the UI does: the action answers with its task, the client tracks the task
    /// on /exporterTaskHub (the task waits five seconds for that), the hub reports the finished file,
    /// and GetExport serves it.
    /// </summary>
    private async Task<byte[]> ExportAsync(Func<Task<JsonElement>> start)
    {
        // The hub connection reuses the signed-in HTTP client's Authorization header.
        var hub = new HubConnectionBuilder()
            .WithUrl(DesktopHost.BaseAddress + "exporterTaskHub", o => o.Headers["Authorization"] = crawls.Host.Http.DefaultRequestHeaders.Authorization!.ToString())
            .Build();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // SignalR callback.
        var completed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Whichever of taskCompleted or errorChanged arrives first settles the result; TrySet
        // ignores any later message.
        hub.On<string, string>("taskCompleted", (_, path) => completed.TrySetResult(path));
        hub.On<string, string>("errorChanged", (_, error) => completed.TrySetException(new InvalidOperationException(error)));
        // The connection is started before the export begins, and TrackTask is sent right after
        // the task id comes back.
        await hub.StartAsync();
        try
        {
            var task = await start();
            await hub.InvokeAsync("TrackTask", task.GetProperty("id").GetString());
            // If neither hub message arrives within 60 seconds, this throws TimeoutException.
            var path = await completed.Task.WaitAsync(TimeSpan.FromSeconds(60));

            // The reported path is escaped because it travels as a query value.
            var file = await crawls.Host.Http.GetAsync("WebsiteAuditorExports/GetExport?path=" + Uri.EscapeDataString(path));
            Assert.Equal(HttpStatusCode.OK, file.StatusCode);
            return await file.Content.ReadAsByteArrayAsync();
        }
        finally
        {
            // Disposing in finally closes the hub connection even when the export fails or times
            // out.
            await hub.DisposeAsync();
        }
    }
}
