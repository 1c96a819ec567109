/*
 * Drives the desktop host over HTTP and SignalR against a local Google server. InitializeAsync
 * starts that server with one known refresh token, starts the host pointed at it and signs in.
 * Each test then writes Google accounts straight into the main database. The export test creates a
 * crawl through the API, writes its URLs itself, waits on the hub for the completed or error
 * message and inspects what the server recorded. The GA4 test seeds analytics rows and reads the
 * sample-data endpoint's JSON.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Stubs.GoogleServer;
using Dalrotix.Tests.Start;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Google;

/// <summary>
/// Google's services as the UI reaches them, with the program's Google addresses on the Google stand-in
/// (Dalrotix__Backend__GoogleApiBaseUrl): the explorer's export to Google Sheets (tracked on /exporterTaskHub) refreshes
/// the linked account's token, makes the Drive folders and the spreadsheet and lands the crawl's URLs in the sheet; an
/// account whose grant Google no longer holds gets the code's own refusal; the GA4 sample data is the runReport answer.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class GoogleHostTests : IAsyncLifetime
{
    /// <summary>
    /// Base of the page URLs the test writes into the crawl database itself.
    /// </summary>
    private const string Site = "http://127.0.0.1:18081/";
    /// <summary>
    /// An empty path is the root page, so the crawl holds three URLs: the root, about and contact.
    /// </summary>
    private static readonly string[] Paths = ["", "about", "contact"];

    private GoogleServerStandIn _google = null!;
    private DesktopHost _host = null!;

    public async Task InitializeAsync()
    {
        if (StaticServiceProvider.ServiceCollection.Provider is null)
        {
            StaticServiceProvider.Init(new ServiceCollection().AddSingleton<ILokiLogger, QuietLokiLogger>().BuildServiceProvider());
        }

        _google = await GoogleServerStandIn.StartAsync();
        // Only this refresh token is registered with the server, which is what separates the
        // linked account from the revoked one.
        _google.AddRefreshToken("linked-refresh-token");
        // The environment variable points the host's Google base address at the local server.
        _host = await DesktopHost.StartAsync(environment: new Dictionary<string, string?> { ["Dalrotix__Backend__GoogleApiBaseUrl"] = _google.BaseAddress.ToString() });
        (await _host.SignInAsync()).EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _google.DisposeAsync();
    }

    [Fact]
    public async Task Explorer_export_lands_the_crawls_urls_in_a_new_spreadsheet_and_a_revoked_grant_is_refused()
    {
        var linked = AddGoogleAccount("linked-refresh-token");
        var revoked = AddGoogleAccount("revoked-refresh-token");

        // The hub hands the UI the spreadsheet's and the folder's Google address.
        var (url, folder) = await ExportAsync(await CrawlAsync(linked));
        // The spreadsheet id is taken as the second-to-last '/' segment of the returned address,
        // as in .../{id}/edit.
        var spreadsheetId = url.Split('/')[^2];

        // The sheet holds the URL column's header and the crawl's internal URLs, one a row.
        var rows = _google.Rows(spreadsheetId, "Crawled URLs");
        // Both sides are sorted ordinally, so row order in the sheet does not matter; Skip(1)
        // drops the header row.
        Assert.Equal(Paths.Select(p => Site + p).Order(StringComparer.Ordinal), rows.Skip(1).Select(r => r[0]).Order(StringComparer.Ordinal));
        // One header plus three URL rows makes 4, so nothing else was written to the sheet.
        Assert.Equal(Paths.Length + 1, rows.Count);
        // The spreadsheet sits in the folder tree the Drive client made under "Dalrotix Exports".
        var files = _google.Files();
        var sheet = files.Single(f => f.Id == spreadsheetId);
        Assert.Equal("application/vnd.google-apps.spreadsheet", sheet.MimeType);
        // The root export folder is the one with no parent.
        Assert.Contains(files, f => f.Name == "Dalrotix Exports" && f.Parent is null);
        // The folder link uses the sheet's direct parent, which need not be the root folder.
        Assert.Equal($"https://drive.google.com/drive/folders/{sheet.Parent}", folder);

        // The revoked account's export ends with errorChanged on the hub, which ExportAsync turns
        // into this exception.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(async () => await ExportAsync(await CrawlAsync(revoked)));
        Assert.Equal("The Google account could not be authenticated: Token has been expired or revoked.", refused.Message);
    }

    [Fact]
    public async Task GA4_sample_data_is_the_streams_organic_rows_of_the_date_range_as_google_holds_them()
    {
        var account = AddGoogleAccount("linked-refresh-token");
        // Adds one row under property 123 with its dimensions and metrics, all on host a.test.
        void Row(string stream, string date, string channel, string path, double views, double sessions, double users) =>
            _google.AddAnalyticsRow("properties/123",
                new Dictionary<string, string> { ["streamId"] = stream, ["date"] = date, ["sessionDefaultChannelGroup"] = channel, ["hostName"] = "a.test", ["landingPagePlusQueryString"] = path },
                new Dictionary<string, double> { ["screenPageViews"] = views, ["sessions"] = sessions, ["activeUsers"] = users });
        // Worked: only stream 456, Organic Search and dates inside the requested range count. /
        // sums 50+40 views, 20+20 sessions and 15+10 users to 90, 40 and 25, and /blog stays 12, 5
        // and 4. (not set), /offer, /other-site and the earlier /old row drop out.
        Row("456", "2026-11-02", "Organic Search", "/blog", 12, 5, 4);
        Row("456", "2026-11-03", "Organic Search", "/", 50, 20, 15);
        Row("456", "2026-11-04", "Organic Search", "/", 40, 20, 10);
        Row("456", "2026-11-04", "Organic Search", "(not set)", 99, 99, 99);
        Row("456", "2026-11-04", "Paid Search", "/offer", 70, 30, 30);
        Row("789", "2026-11-04", "Organic Search", "/other-site", 80, 40, 40);
        Row("456", "2026-10-01", "Organic Search", "/old", 60, 35, 35);

        // The data stream is named by its full resource path, while the rows hold only its id,
        // 456.
        var response = await _host.Http.PostAsJsonAsync("GoogleAnalytics/FetchSampleGA4Data", new
        {
            googleAccountId = account, property = "properties/123", dataStreamId = "properties/123/dataStreams/456",
            fromDate = "2026-11-01", toDate = "2026-11-30",
        });
        // The response's users value is compared with the seeded activeUsers metric.
        var rows = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.EnumerateArray()
            .Select(r => (r.GetProperty("path").GetString(), r.GetProperty("screenPageViews").GetInt64(), r.GetProperty("sessions").GetInt64(), r.GetProperty("users").GetInt64()));

        // The stream's organic rows in the range, per landing page, most sessions first; "(not set)" is left out.
        Assert.Equal([("/", 90L, 40L, 25L), ("/blog", 12L, 5L, 4L)], rows);
    }

    /// <summary>
    /// Writes a Sheets account directly into the main database with a stale access token, so the
    /// given refresh token decides whether the export can use it.
    /// </summary>
    private int AddGoogleAccount(string refreshToken)
    {
        var account = new GoogleAccount { EmailAddress = "owner@example.test", RefreshToken = refreshToken, AccessToken = "stale", Sheets = GoogleAuthorizationType.Sheets };
        using var connection = MainDatabase();
        new InsertGoogleAccountCommand(account).Execute(connection, null);
        return account.Id;
    }

    /// <summary>A project and a finished crawl of it as the UI makes them, with the Sheets account set; its URLs written with the crawler's own command.</summary>
    private async Task<long> CrawlAsync(int googleAccountId)
    {
        // The same settings, naming the Sheets account, are sent when the project is created and
        // when its crawl starts.
        var settings = new { googleSheetsSettings = new { googleAccountId } };
        var project = await PostJsonAsync("WebsiteAuditor/CreateWebsiteAudit", new { name = "Sheets site", url = Site, settings });
        // Start answers with the new crawl, including its id and the path of its own database.
        var started = await PostJsonAsync("WebsiteAuditor/Start", new { id = project.GetProperty("id").GetInt64(), name = "Sheets site", url = Site, settings });
        var crawlJson = started.GetProperty("websiteAuditCrawl");
        var crawl = new WebsiteAuditCrawl { Id = crawlJson.GetProperty("id").GetInt64(), Url = Site, Settings = new WebsiteAuditCrawlSettings() };
        var urls = Paths.Select(p => new UrlResource
        {
            WebsiteAuditCrawlId = crawl.Id, Url = Site + p, UrlHash = (Site + p).GetHashCode(), UrlType = UrlType.Internal, HttpStatus = 200,
            CrawlStatus = CrawlStatus.Success, Protocol = "http", Depth = p == "" ? 0 : 1, IsRoot = p == "", ContentType = ContentType.HTML,
            CrawlSource = CrawlSource.Crawler, IndexableStatus = IndexableStatus.Indexable,
        }).ToList();
        // Pooling is off, so the crawl database file is closed once this block ends.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = crawlJson.GetProperty("databasePath").GetString(), Pooling = false }.ToString()))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            new InsertUrlResourcesCommand(crawl, urls, null, Logger.None).Execute(connection, transaction);
            transaction.Commit();
        }

        // Marks the crawl finished with every URL audited and writes that status to the main
        // database.
        crawl.Status = WebsiteAuditorStatus.Finished;
        crawl.CompletionPercentage = 100;
        crawl.NumberOfAuditedUrls = Paths.Length;
        crawl.Started = DateTime.Now.AddMinutes(-1);
        crawl.Finished = DateTime.Now;
        using (var connection = MainDatabase())
        {
            new UpdateWebsiteAuditCrawlStatusCommand(crawl).Execute(connection, null);
        }

        return crawl.Id;
    }

    /// <summary>Starts the export as the UI does and follows its task on the hub to its result or its error.</summary>
    private async Task<(string Url, string Folder)> ExportAsync(long crawlId)
    {
        var hub = new HubConnectionBuilder()
            .WithUrl(DesktopHost.BaseAddress + "exporterTaskHub", o => o.Headers["Authorization"] = _host.Http.DefaultRequestHeaders.Authorization!.ToString())
            .Build();
        // Continuations run asynchronously, so the awaiting test does not resume inside the
        // SignalR callback.
        var completed = new TaskCompletionSource<(string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySet lets the first of completion or error win and ignores any later message.
        hub.On<string, string, string>("taskGoogleSheetsExportCompleted", (_, url, folder) => completed.TrySetResult((url, folder)));
        hub.On<string, string>("errorChanged", (_, error) => completed.TrySetException(new InvalidOperationException(error)));
        await hub.StartAsync();
        try
        {
            var task = await PostJsonAsync("GoogleSheets/ExplorerExportToGoogleSheets",
                new { websiteAuditCrawlId = crawlId, type = "Internal", sheetName = "Crawled URLs", urlsOnly = true });
            // Subscribes to the task by the id the export request returned.
            await hub.InvokeAsync("TrackTask", task.GetProperty("id").GetString());
            // Gives up after 60 seconds with a TimeoutException if neither message arrives.
            return await completed.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            await hub.DisposeAsync();
        }
    }

    private SqliteConnection MainDatabase()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(_host.DataHome.FullName, "Dalrotix", "Dalrotix.sb"), Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private async Task<JsonElement> PostJsonAsync(string path, object body)
    {
        var response = await _host.Http.PostAsJsonAsync(path, body);
        // A failure reports the path, status code and body.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }
}
