/*
 * Drives the desktop host's HTTP endpoints end to end through one client: settings round trips,
 * application and logging answers, Looker Studio schemas, file imports, archive and deletion jobs,
 * S3 checks and Google account linking. Every test shares one running host from JobsHostFixture
 * and runs in the single-instance collection, so data one test writes stays visible to the others,
 * such as imported crawls, API access or saved accounts. Crawls come in through the fixture's
 * ImportedCrawlAsync and UploadAsync helpers. Results of background work are awaited by polling
 * once a second until a deadline.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrotix.Stubs.S3;
using Dalrotix.Tests.Start;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Xunit;

namespace Dalrotix.Tests.Jobs;

/// <summary>
/// The desktop's settings, application, Looker Studio, import, archive, S3, Google and maintenance jobs
/// through the running host (one host for the class, see <see cref="JobsHostFixture"/>).
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class DesktopSettingsImportJobsTests(JobsHostFixture fixture) : IClassFixture<JobsHostFixture>
{
    /// <summary>
    /// Every request goes through the shared host's client, so assertions that count or list things
    /// must tolerate rows that other tests in this class added.
    /// </summary>
    private HttpClient Http => fixture.Host.Http;

    /// <summary>
    /// Parses a GET response and returns its root element, which stays usable after the parsed
    /// document is disposed.
    /// </summary>
    private async Task<JsonElement> GetJsonAsync(string path)
    {
        using var document = JsonDocument.Parse(await Http.GetStringAsync(path));
        // The using disposes the JsonDocument when the method returns, and a plain RootElement
        // would then point into freed memory; Clone gives an element that owns its own data.
        return document.RootElement.Clone();
    }

    [Fact]
    public async Task Saved_settings_are_read_back_and_a_body_without_settings_is_refused()
    {
        // Starts from the host's current settings so that only one value changes and the rest go
        // back unchanged.
        var settings = JsonNode.Parse(await Http.GetStringAsync("Settings/GetSettings"))!;
        settings["titleTooLong"] = 71;
        // The save endpoint expects the settings under a "settings" property, which is why they
        // are wrapped in an anonymous object.
        var saved = await Http.PostAsJsonAsync("Settings/SaveSettings", new { settings });
        Assert.True((await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("saved").GetBoolean());
        // Reading the settings again proves the value was stored, not just accepted by the save
        // call.
        Assert.Equal(71, (await GetJsonAsync("Settings/GetSettings")).GetProperty("titleTooLong").GetInt32());

        // An empty object has no "settings" property, so the save reports saved = false instead of
        // overwriting anything.
        var refused = await Http.PostAsJsonAsync("Settings/SaveSettings", new { });
        Assert.False((await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("saved").GetBoolean());
    }

    [Fact]
    public async Task Application_logging_features_and_request_test_answer_from_this_machine()
    {
        // Only checks that a positive URL limit comes back, not any particular value.
        Assert.True((await GetJsonAsync("Application/GetAvailableThreads")).GetProperty("maximumUrlsPerCrawl").GetInt32() > 0);
        // An empty feature key is answered with false rather than an error.
        Assert.False(await Http.GetFromJsonAsync<bool>("Features/IsEnabled?key="));
        // Automatic S3 exports after an audit are for cloud hosts only (S3ExportsFeature).
        Assert.False(await Http.GetFromJsonAsync<bool>("Features/S3Exports"));

        // The UI's log level is applied and kept in the settings.
        var level = await Http.PostAsJsonAsync("Logging/UpdateLogEventLevel", new { logEventLevel = 1 });
        // Fails here if the level update is rejected, before the settings read-back below could
        // give a misleading message.
        level.EnsureSuccessStatusCode();
        // The level posted above is read back from the settings under the name loggingEventLevel.
        Assert.Equal(1, (await GetJsonAsync("Settings/GetSettings")).GetProperty("loggingEventLevel").GetInt32());

        // A header value carrying markup checks that the request-details page escapes what it
        // echoes.
        using var request = new HttpRequestMessage(HttpMethod.Get, "RequestTest/HttpRequestDetails");
        // TryAddWithoutValidation puts the raw value on the request without the typed header
        // parser's checks.
        request.Headers.TryAddWithoutValidation("X-Probe", "<b>probe</b>");
        var details = await (await Http.SendAsync(request)).Content.ReadAsStringAsync();
        // The value must appear HTML-encoded inside its table cell; a raw tag there would mean
        // header text is written into the page unescaped.
        Assert.Contains("<td>X-Probe</td><td>&lt;b&gt;probe&lt;/b&gt;</td>", details);
    }

    [Fact]
    public async Task Looker_Studio_schema_follows_the_report_type_and_projects_are_offered_with_API_access()
    {
        // With no configuration parameters the schema defaults to the audit report, whose fields
        // include SiteScore.
        var audit = await Http.PostAsJsonAsync("DataStudio/Schema", new { configParams = new Dictionary<string, object>() });
        var auditFields = (await audit.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("schema").EnumerateArray().Select(f => f.GetProperty("name").GetString()).ToList();
        Assert.Contains("SiteScore", auditFields);

        // Asking for the monitoring report type must give a field list different from the default
        // audit one.
        var monitoring = await Http.PostAsJsonAsync("DataStudio/Schema", new { configParams = new Dictionary<string, object> { ["reportType"] = "monitoring" } });
        var monitoringFields = (await monitoring.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("schema").EnumerateArray().Select(f => f.GetProperty("name").GetString()).ToList();
        Assert.NotEqual(auditFields, monitoringFields);

        // Projects are offered to Looker Studio once API access is on.
        var projectId = (await fixture.ImportedCrawlAsync(JobsHostFixture.ImportedUrl)).GetProperty("websiteAuditId").GetInt64();
        // API access is switched on before the project list is asked for.
        Assert.True(await Http.GetFromJsonAsync<bool>("Settings/UpdateApiAccess?enable=true"));
        var projects = await Http.PostAsJsonAsync("DataStudio/Projects", new { });
        // The imported crawl's websiteAuditId must be among the project ids offered to Looker
        // Studio.
        Assert.Contains((await projects.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray(), p => p.GetProperty("id").GetInt64() == projectId);
    }

    [Fact]
    public async Task Uploaded_sbp_and_sbs_files_are_imported_and_become_projects()
    {
        // A file whose name ends in .txt is rejected with a server error whose message names the
        // file.
        var wrongType = await fixture.UploadAsync("http://127.0.0.1:9/text/", "site.txt");
        Assert.Equal(HttpStatusCode.InternalServerError, wrongType.StatusCode);
        Assert.Contains("Incorrect file extension site.txt", await wrongType.Content.ReadAsStringAsync());

        // Its own package: a converted crawl leaves the imported list, which the other tests read ImportedUrl from.
        var crawl = await fixture.ImportedCrawlAsync(JobsHostFixture.ConvertedUrl);
        var crawlId = crawl.GetProperty("id").GetInt64();
        Assert.Equal(3, crawl.GetProperty("numberOfAuditedUrls").GetInt32());
        // At least one, not exactly one, because other tests in this class import crawls into the
        // same host.
        Assert.True(await Http.GetFromJsonAsync<int>("WebsiteAuditor/GetImportedWebsiteAuditCount") >= 1);

        // Crawl id 0 is refused as a bad request before any project is created.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync("WebsiteAuditor/CreateProjectFromImportedAudit?websiteAuditCrawlId=0")).StatusCode);
        (await Http.GetAsync($"WebsiteAuditor/CreateProjectFromImportedAudit?websiteAuditCrawlId={crawlId}&projectName=Imported%20project")).EnsureSuccessStatusCode();
        // Page 1 with 50 per page; the new project must appear among them under the name passed
        // above.
        var projects = await GetJsonAsync("WebsiteAuditor/GetWebsiteAudits?page=1&pageSize=50");
        Assert.Contains(projects.EnumerateArray(), p => p.GetProperty("name").GetString() == "Imported project");

        // The settings export uploaded beside it became a new project with those settings.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // The .sbs settings export is imported in the background, so the project list is fetched
        // again each second until a project named after the settings URL appears or 60 s pass.
        while (!(await GetJsonAsync("WebsiteAuditor/GetWebsiteAudits?page=1&pageSize=50")).EnumerateArray()
                   .Any(p => p.GetProperty("name").GetString() == "Imported: " + JobsHostFixture.SettingsUrl))
        {
            Assert.True(DateTime.UtcNow < deadline, "the .sbs settings export made no project within 60 s");
            await Task.Delay(1000);
        }
    }

    [Fact]
    public async Task Unarchiving_a_crawl_asks_for_its_download()
    {
        // Uses the shared imported crawl, so this test only changes that crawl's archive state.
        var crawlId = (await fixture.ImportedCrawlAsync(JobsHostFixture.ImportedUrl)).GetProperty("id").GetInt64();

        // The download request is answered with true, and the crawl's archive state is expected to
        // read Download afterwards.
        Assert.True(await Http.GetFromJsonAsync<bool>($"Archive/DownloadWebsiteAuditCrawlArchive?websiteAuditCrawlId={crawlId}"));
        var crawl = await GetJsonAsync($"WebsiteAuditor/GetWebsiteAuditCrawl?websiteAuditCrawlId={crawlId}");
        // The state is compared as the integer value of the AwsArchiveState enum, as the JSON
        // carries it.
        Assert.Equal((int)AwsArchiveState.Download, crawl.GetProperty("archiveState").GetInt32());
    }

    [Fact]
    public async Task Deleting_a_project_removes_its_crawl_files_when_the_deletion_job_runs()
    {
        // Uses its own package URL, so deleting this crawl leaves the shared imported crawl alone.
        var crawl = await fixture.ImportedCrawlAsync(JobsHostFixture.DeletedUrl);
        var crawlId = crawl.GetProperty("id").GetInt64();
        var details = await GetJsonAsync($"WebsiteAuditor/GetWebsiteAuditCrawl?websiteAuditCrawlId={crawlId}");
        var folder = details.GetProperty("dataDirectoryPath").GetString()!;
        // Precondition: the crawl's page file is on disk before the deletion; without it the wait
        // below would pass at once.
        Assert.True(File.Exists(Path.Combine(folder, "files", "page.html")));

        (await Http.GetAsync($"WebsiteAuditor/DeleteWebsiteAudit?websiteAuditId={crawl.GetProperty("websiteAuditId").GetInt64()}")).EnsureSuccessStatusCode();

        // ProcessAuditDeletionsJob (Quartz, AddDesktopQuartzJobScheduler) first runs one minute after the start.
        var deadline = DateTime.UtcNow.AddSeconds(120);
        // The delete call only marks the project; the folder disappears when the deletion job
        // runs, so this polls once a second for up to 120 s.
        while (Directory.Exists(folder))
        {
            Assert.True(DateTime.UtcNow < deadline, $"{folder} still exists");
            await Task.Delay(1000);
        }

        // Once the files are gone the crawl must also have left the imported-crawl list.
        var imported = await GetJsonAsync("WebsiteAuditor/GetImportedWebsiteAudits?page=1&pageSize=50");
        Assert.DoesNotContain(imported.EnumerateArray(), c => c.GetProperty("id").GetInt64() == crawlId);
    }

    [Fact]
    public async Task S3_bucket_list_and_write_check_reach_the_S3_server()
    {
        // Temporary root for the S3 server; its "exports" subfolder is the only bucket it reports.
        var root = Directory.CreateTempSubdirectory("dalrotix-s3-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "exports"));
        try
        {
            // The await using stops the server before the finally block deletes its root folder.
            await using var s3 = await S3StandIn.StartAsync(root, "access", "secret");
            var endpoint = "http://" + s3.Endpoint;

            var buckets = await Http.PostAsJsonAsync("WebsiteAuditor/GetS3BucketList", new { endpoint, accessKey = "access", secretKey = "secret" });
            // The bucket list must be exactly ["exports"], the one folder created above.
            Assert.Equal(["exports"], (await buckets.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray().Select(b => b.GetProperty("name").GetString()));

            var wrongSecret = await Http.PostAsJsonAsync("WebsiteAuditor/GetS3BucketList", new { endpoint, accessKey = "access", secretKey = "wrong" });
            // A wrong secret key is answered with 400 and the result code InvalidCredentials.
            Assert.Equal(HttpStatusCode.BadRequest, wrongSecret.StatusCode);
            Assert.Equal("InvalidCredentials", (await wrongSecret.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("result").GetString());

            var ok = await Http.PostAsJsonAsync("WebsiteAuditor/TestS3Access", new { endpoint, bucket = "exports", accessKey = "access", secretKey = "secret" });
            Assert.True((await ok.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
            // The write check succeeds and leaves no files in the bucket folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "exports")));

            // A bucket name with no matching folder gives the "not found" message, not a
            // credentials error.
            var missing = await Http.PostAsJsonAsync("WebsiteAuditor/TestS3Access", new { endpoint, bucket = "nope", accessKey = "access", secretKey = "secret" });
            Assert.Equal("The selected bucket could not be found.", (await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }
        finally
        {
            // Recursive delete so the folder goes even when an assertion above failed.
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Google_accounts_are_linked_per_service()
    {
        // A Sheets link asks Google for the Sheets scopes and comes back to this host with the Sheets state.
        var sheetsUrl = await Http.GetStringAsync("GoogleAuthorization/AuthorizeUrl?type=Sheets");
        // The authorize address is Google's OAuth 2 endpoint; the state ends with a
        // percent-encoded bar and the service name.
        Assert.StartsWith("https://accounts.google.com/o/oauth2/v2/auth?", sheetsUrl);
        Assert.Contains("%7CSheets&", sheetsUrl);
        // The Sheets link asks for the spreadsheets scope and redirects back to this host's Code
        // endpoint.
        Assert.Contains("https://www.googleapis.com/auth/spreadsheets", sheetsUrl);
        Assert.Contains("redirect_uri=http://localhost:10401/GoogleAuthorization/Code", sheetsUrl);

        // A callback that does not carry the link's state is not taken.
        (await Http.GetAsync("GoogleAuthorization/Code?state=x%7CSheets")).EnsureSuccessStatusCode();
        // A state whose prefix does not match the one issued leaves the link unfinished.
        Assert.False((await GetJsonAsync("GoogleAuthorization/Status")).GetProperty("finished").GetBoolean());

        // Google sending the user back without a code is a cancelled link.
        var state = System.Web.HttpUtility.ParseQueryString(new Uri(sheetsUrl).Query)["state"]!;
        (await Http.GetAsync("GoogleAuthorization/Code?state=" + Uri.EscapeDataString(state))).EnsureSuccessStatusCode();
        // A callback with the right state but no code finishes the link with a non-empty error.
        var status = await GetJsonAsync("GoogleAuthorization/Status");
        Assert.True(status.GetProperty("finished").GetBoolean());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("error").GetString()));

        // An account is saved once; a grant that would narrow it is refused.
        (await Http.PostAsJsonAsync("GoogleAuthorization/SaveGoogleAccount", new { emailAddress = "owner@example.test", sheets = "Analytics" })).EnsureSuccessStatusCode();
        // A second save of the same address with a different service value is refused with 409
        // Conflict.
        var narrowing = await Http.PostAsJsonAsync("GoogleAuthorization/SaveGoogleAccount", new { emailAddress = "owner@example.test", sheets = "SearchConsole" });
        Assert.Equal(HttpStatusCode.Conflict, narrowing.StatusCode);
        // The first save stays in place: the account appears exactly once in the Analytics list.
        var accounts = await GetJsonAsync("GoogleAuthorization/FetchAccounts?type=Analytics");
        Assert.Single(accounts.EnumerateArray(), a => a.GetProperty("emailAddress").GetString() == "owner@example.test");
    }
}
