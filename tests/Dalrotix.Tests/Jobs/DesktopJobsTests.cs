/*
 * Drives the desktop program's smaller jobs over HTTP against the shared signed-in host and
 * loopback site. The JSON helpers fail the test on any non-success status. Some checks go beyond
 * the HTTP API: one reads the host's SQLite file directly, and another scans the captured console
 * log. All the tests share one host, so anything one test stores, such as schedules, dictionaries
 * or uploads, stays visible to the others.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Tests.Start;
using Dalrotix.WebsiteAuditor.Auditing;
using Dalrotix.WebsiteAuditor.Auditing.Queries;
using Dapper;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.Jobs;

/// <summary>
/// The desktop's smaller jobs through the running program: recurring audits, the URL list extractor,
/// the URL spot checker, JavaScript snippets, the structured-data validator and the spell-checker
/// dictionaries. The licensing stand-in grants no licence, so the licensed jobs are seen refusing.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class DesktopJobsTests(DesktopJobsFixture fixture) : IClassFixture<DesktopJobsFixture>
{
    /// <summary>
    /// Uses the signed-in client from the shared host.
    /// </summary>
    private HttpClient Http => fixture.Host.Http;

    [Fact]
    public async Task RecurringAuditIsScheduledListedAndDeletedWhileTheServiceStaysIdleForTheLicence()
    {
        // Creates a fresh project, so the schedule below is the only one on the host.
        var project = (await PostAsync("WebsiteAuditor/CreateWebsiteAudit", new { Url = fixture.SiteUrl, Name = "Weekly", Settings = new { } })).AsObject();
        var id = project["id"]!.GetValue<long>();
        var tomorrow = DateTime.Today.AddDays(1).AddHours(9);
        // The returned project is edited and posted back whole, so any field not changed here
        // keeps the value the server gave it.
        project["scheduled"] = true;
        project["scheduledInterval"] = (int)RecurrentAuditInterval.Weekly;
        // The "s" format writes a local time with no offset, which the comparison on the next read
        // expects to get back unchanged.
        project["scheduledDateTime"] = tomorrow.ToString("s", CultureInfo.InvariantCulture);
        await PostAsync("WebsiteAuditor/UpdateWebsiteAudit", project);

        var scheduled = Assert.Single((await GetAsync("WebsiteAuditor/GetScheduledAudits")).AsArray(), a => a!["id"]!.GetValue<long>() == id)!;
        Assert.Equal(tomorrow, scheduled["scheduledDateTime"]!.GetValue<DateTime>());
        Assert.Equal(1, (await GetAsync("WebsiteAuditor/GetScheduledAuditsCount")).GetValue<int>());

        // Behind the licence check the service takes the due schedules from GetScheduledAuditsQuery
        // and moves each on by its interval: made due yesterday, the schedule is picked and next runs
        // a week later; while the project's audit runs it is not picked.
        var yesterday = DateTime.Today.AddDays(-1).AddHours(9);
        await using (var db = new SqliteConnection($"Data Source={Path.Combine(fixture.Host.DataHome.FullName, "Dalrotix", "Dalrotix.sb")}"))
        {
            // Writes straight into the host's own database file to make the schedule due without
            // waiting a day.
            await db.ExecuteAsync("UPDATE WebsiteAudit SET ScheduledDateTime = @yesterday WHERE Id = @id", new { yesterday, id });
            var due = Assert.Single(new GetScheduledAuditsQuery().Execute(db, null!), a => a.Id == id);
            due.SetNextRunDateTime();
            // A weekly interval moves the next run from yesterday at 09:00 to seven days after
            // that.
            Assert.Equal(yesterday.AddDays(7), due.ScheduledDateTime);

            // A project whose latest status is Running must be skipped. The status is then reset
            // so the service check that follows sees it as due.
            await db.ExecuteAsync("UPDATE WebsiteAudit SET LatestStatus = @running WHERE Id = @id", new { running = (int)WebsiteAuditorStatus.Running, id });
            Assert.DoesNotContain(new GetScheduledAuditsQuery().Execute(db, null!), a => a.Id == id);
            await db.ExecuteAsync("UPDATE WebsiteAudit SET LatestStatus = 0 WHERE Id = @id", new { id });
        }

        // The service checks each minute; with no licence it creates no audit for the due schedule.
        await Task.Delay(TimeSpan.FromSeconds(62));
        Assert.Contains(fixture.Log, line => line.Contains("Failed Checking Recurrent Audits: License is is not valid"));
        scheduled = Assert.Single((await GetAsync("WebsiteAuditor/GetScheduledAudits")).AsArray(), a => a!["id"]!.GetValue<long>() == id)!;
        // A latest crawl id of 0 and no last-created time show that no audit was started for the
        // due schedule.
        Assert.Equal(0, scheduled["latestWebsiteAuditCrawlId"]!.GetValue<long>());
        Assert.Null(scheduled["scheduledLastCreated"]);

        (await Http.GetAsync($"WebsiteAuditor/DeleteScheduledWebsiteAudit?websiteAuditId={id}")).EnsureSuccessStatusCode();
        Assert.Equal(0, (await GetAsync("WebsiteAuditor/GetScheduledAuditsCount")).GetValue<int>());
    }

    [Fact]
    public async Task UrlListExtractorCountsTheUrlsOfAnUploadedListAndRefusesFilesOutsideTheDataFolder()
    {
        // The "url" header line is not counted, leaving three addresses.
        var list = await UploadAsync("urls.csv", $"url\n{fixture.SiteUrl}a\n{fixture.SiteUrl}b\n{fixture.SiteUrl}c\n");
        var empty = await UploadAsync("words.txt", "no addresses\nin this file\n");

        Assert.Equal(3, (await ExtractAsync(list))["urls"]!.GetValue<int>());
        Assert.Equal(0, (await ExtractAsync(empty))["urls"]!.GetValue<int>());

        // The path points outside the data folder, so the request must come back with a
        // non-success status.
        var outside = await Http.PostAsJsonAsync("UrlExtractor/Add", new { StartUrl = fixture.SiteUrl, FilePath = "/etc/hostname" });
        Assert.False(outside.IsSuccessStatusCode);
    }

    [Fact]
    public async Task UrlSpotCheckerRefusesWithoutALicenceAndAnswersItsOwnErrors()
    {
        var check = await PostAsync("UrlSpotChecker/HtmlCrawler", new { Url = fixture.SiteUrl, Settings = new { } });
        Assert.Equal("This licence server stand-in grants no licences.", check["error"]!.GetValue<string>());

        // The body of this answer is the number 404 itself, sent with a success status.
        Assert.Equal(404, (await PostAsync("UrlSpotChecker/HttpStatus", new { Url = "", Settings = new { } })).GetValue<int>());
        // An unknown check id is answered as an expired check.
        var expired = await PostAsync("UrlSpotChecker/ServerSecurity", new { Url = fixture.SiteUrl, Settings = new { }, CheckId = "no-such-check" });
        Assert.Equal("This check has expired; run it again.", expired["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task JavaScriptSnippetsListTheLibraryAndRunASnippetOnALoopbackPageInChromium()
    {
        Assert.NotEmpty((await GetAsync("JavaScriptSnippet/Library")).AsArray());

        var run = await PostAsync("JavaScriptSnippet/Test", new { Name = "Heading", Code = "return document.querySelector('h1').textContent;", TimeoutSeconds = 20, TestUrl = fixture.SiteUrl });
        // If the run fails, the whole JSON answer becomes the assertion message.
        Assert.True(run["success"]!.GetValue<bool>(), run.ToJsonString());
        Assert.Equal("Hello from the loopback site", run["result"]!.GetValue<string>());

        // Code made only of whitespace counts as missing.
        var blank = await PostAsync("JavaScriptSnippet/Test", new { Code = " ", TestUrl = fixture.SiteUrl });
        Assert.Equal("Snippet code is required.", blank["errorMessage"]!.GetValue<string>());
    }

    [Fact]
    public async Task StructuredDataValidatorChecksHtmlAgainstSchemaOrgAndCheckUrlNeedsALicence()
    {
        var valid = (await PostAsync("StructuredData/CheckHtml", new { Html = DesktopJobsFixture.HomePage }))["results"]!;
        Assert.Equal(1, valid["passedEntities"]!.GetValue<int>());
        Assert.Equal(0, valid["schemaValidationErrors"]!.GetValue<int>());

        // Renaming the valid "name" property to an unknown one turns the single passing entity
        // into one failure with one schema error.
        var unknownProperty = DesktopJobsFixture.HomePage.Replace("\"name\":\"Acme\"", "\"nonsenseProperty\":\"Acme\"");
        var invalid = (await PostAsync("StructuredData/CheckHtml", new { Html = unknownProperty }))["results"]!;
        Assert.Equal(1, invalid["failedEntities"]!.GetValue<int>());
        Assert.Equal(1, invalid["schemaValidationErrors"]!.GetValue<int>());

        var url = await PostAsync("StructuredData/CheckUrl", new { Url = fixture.SiteUrl });
        // With no licence, the assertions expect checking the loopback URL to come back as an
        // error.
        Assert.True(url["isError"]!.GetValue<bool>());
        Assert.Equal("URL connection failed.", url["errorMessage"]!.GetValue<string>());
    }

    [Fact]
    public async Task SpellCheckerKeepsGlobalAndHostDictionariesApart()
    {
        Assert.Contains((await GetAsync("SpellChecker/GetDictionaryLangages")).AsArray(), d => d!["code"]!.GetValue<string>() == "en");

        // Stores a word in the dictionary for host acme.test only.
        Assert.True((await PostAsync("SpellChecker/UpdateCustomDirectory", new { Host = "acme.test", LanguageCode = "en", Words = "acmeword" })).GetValue<bool>());
        // Sends no host, so the word goes into the global English dictionary.
        Assert.True((await PostAsync("SpellChecker/AddWordToCustomDirectory", new { LanguageCode = "en", Word = "dalrotix" })).GetValue<bool>());

        var global = await GetAsync("SpellChecker/GetCustomDirectory?languageCode=en");
        var host = await GetAsync("SpellChecker/GetCustomDirectory?languageCode=en&host=acme.test");
        var other = await GetAsync("SpellChecker/GetCustomDirectory?languageCode=en&host=other.test");
        // The global words are trimmed before comparing, while the host words are compared
        // exactly.
        Assert.Equal("dalrotix", global["words"]!.GetValue<string>().Trim());
        Assert.Equal("acmeword", host["words"]!.GetValue<string>());
        // A host with no dictionary of its own gets no words, not the global ones.
        Assert.Null(other["words"]);
    }

    /// <summary>
    /// Posts the content as a file upload and returns the response body unchanged. ExtractAsync
    /// passes that body on as the file path.
    /// </summary>
    private async Task<string> UploadAsync(string name, string content)
    {
        var form = new MultipartFormDataContent { { new StringContent(content), "file", name } };
        var response = await Http.PostAsync("WebsiteAuditor/UploadUrlListOrSitemapFile", form);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Starts a count and polls its progress every 100 ms, up to 100 times (about ten seconds). The
    /// count is done once the progress reports a filePath, which must equal the one submitted.
    /// </summary>
    private async Task<JsonNode> ExtractAsync(string path)
    {
        var id = (await PostAsync("UrlExtractor/Add", new { StartUrl = fixture.SiteUrl, FilePath = path })).ToString();
        for (var i = 0; i < 100; i++)
        {
            var progress = await GetAsync($"UrlExtractor/CheckProgress?id={id}");
            if (progress["filePath"] is not null)
            {
                Assert.Equal(path, progress["filePath"]!.GetValue<string>());
                return progress;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"the URL list {path} was not counted");
    }

    /// <summary>
    /// Throws on any non-success status before parsing, so callers only ever see JSON from
    /// successful answers.
    /// </summary>
    private async Task<JsonNode> PostAsync(string path, object body)
    {
        var response = await Http.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    private async Task<JsonNode> GetAsync(string path)
    {
        var response = await Http.GetAsync(path);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }
}
