/*
 * Each test calls one or two actions of a controller through the host's signed-in HTTP client. It
 * checks the JSON against the fixture's data: three pages, three links, two anchor texts, two
 * templates and three keywords. All tests share one running program and one crawl, so state left
 * by one test is seen by the others. Examples are the tags, the crawl's "Docs" group, the template
 * renamed to "Posts" and the queued crawl. Assertions that a crawl's group list or the queue holds
 * exactly one entry rely on no other test leaving an extra one there.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Tests.Start;
using Xunit;

namespace Dalrotix.Tests.Controllers;

/// <summary>
/// One action of each controller group the other host tests leave out, called through the running
/// program with the JWT its sign-in returns, on the project and crawl <see cref="ControllerGroupsHost"/> made.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class ControllerGroupsTests(ControllerGroupsHost fixture) : IClassFixture<ControllerGroupsHost>
{
    private long Crawl => fixture.CrawlId;

    [Fact]
    public async Task ProjectTagsCollapseRepeatedNamesAndCreateTheMissingOnes()
    {
        // "Client A" is sent twice, and the list read back must hold it once beside "Blog".
        var tags = new[] { new { name = "Client A" }, new { name = "Client A" }, new { name = "Blog" } };
        Assert.True((await fixture.PostJsonAsync("Project/UpdateProjectTags", new { projectId = fixture.ProjectId, projectTags = tags })).GetBoolean());

        var names = (await fixture.GetJsonAsync($"Project/ProjectTags?projectId={fixture.ProjectId}")).EnumerateArray().Select(t => t.GetProperty("name").GetString());
        Assert.Equal(["Blog", "Client A"], names.Order());
        // A body with no fields makes CreateTag answer false.
        Assert.False((await fixture.PostJsonAsync("Project/CreateTag", new { })).GetBoolean());
    }

    [Fact]
    public async Task UrlGroupsSavedGloballyAndForACrawlStayApart()
    {
        // A global save answers the new id, which must match the id FetchUrlGroups lists for
        // "Posts".
        var global = await fixture.PostJsonAsync("UrlGroups/SaveUrlGroup", new { saveGlobal = true, urlGroup = new { name = "Posts", rules = "[]" } });
        await fixture.PostJsonAsync("UrlGroups/SaveUrlGroup", new { saveAudit = true, urlGroup = new { websiteAuditCrawlId = Crawl, name = "Docs", rules = "[]" } });

        // Crawl id 0 returns the global groups. The crawl's own id returns only that crawl's
        // groups, which must be just "Docs".
        var main = await fixture.PostJsonAsync("UrlGroups/FetchUrlGroups", new { websiteAuditCrawlId = 0 });
        var crawl = await fixture.PostJsonAsync("UrlGroups/FetchUrlGroups", new { websiteAuditCrawlId = Crawl });
        Assert.Equal(global.GetInt64(), Assert.Single(main.EnumerateArray(), g => g.GetProperty("name").GetString() == "Posts").GetProperty("id").GetInt64());
        Assert.DoesNotContain(main.EnumerateArray(), g => g.GetProperty("name").GetString() == "Docs");
        Assert.Equal("Docs", Assert.Single(crawl.EnumerateArray()).GetProperty("name").GetString());

        await fixture.PostJsonAsync("UrlGroups/DeleteUrlGroup", new { id = global.GetInt64() });
        Assert.DoesNotContain((await fixture.PostJsonAsync("UrlGroups/FetchUrlGroups", new { websiteAuditCrawlId = 0 })).EnumerateArray(), g => g.GetProperty("name").GetString() == "Posts");
    }

    [Fact]
    public async Task AUrlGroupSavedForACrawlAndGloballyIsAddedToBoth()
    {
        // The global list is read first, since other tests may have left groups there; the save
        // may add only "Shop".
        var before = (await fixture.PostJsonAsync("UrlGroups/FetchUrlGroups", new { websiteAuditCrawlId = 0 })).EnumerateArray().Select(g => g.GetProperty("name").GetString()).ToList();
        var id = (await fixture.PostJsonAsync("UrlGroups/SaveUrlGroup", new { saveAudit = true, saveGlobal = true, urlGroup = new { websiteAuditCrawlId = Crawl, name = "Shop", rules = "[]" } })).GetInt64();

        var main = (await fixture.PostJsonAsync("UrlGroups/FetchUrlGroups", new { websiteAuditCrawlId = 0 })).EnumerateArray().Select(g => g.GetProperty("name").GetString());
        Assert.Equal(before.Append("Shop").Order(), main.Order());
        var shop = Assert.Single((await fixture.PostJsonAsync("UrlGroups/FetchUrlGroups", new { websiteAuditCrawlId = Crawl })).EnumerateArray(), g => g.GetProperty("name").GetString() == "Shop");

        await fixture.PostJsonAsync("UrlGroups/DeleteUrlGroup", new { id });
        // The crawl's copy is a separate row with its own id, so a second delete, naming the
        // crawl, removes it.
        await fixture.PostJsonAsync("UrlGroups/DeleteUrlGroup", new { websiteAuditCrawlId = Crawl, id = shop.GetProperty("id").GetInt64() });
    }

    [Fact]
    public async Task LinkExplorerCountsAndListsTheCrawlsLinks()
    {
        var all = await fixture.PostJsonAsync("LinkExplorer/QueryCount", new { websiteAuditCrawlId = Crawl, predicates = Array.Empty<object>() });
        // Three links: home to about, home to blog, and about to blog.
        Assert.Equal(3, all.GetProperty("total").GetInt32());

        // The table comes back as one string and is only checked for the about URL.
        var page = await fixture.PostJsonAsync("LinkExplorer/Query", new { websiteAuditCrawlId = Crawl, predicates = Array.Empty<object>(), pageIndex = 1, pageSize = 50 });
        Assert.Equal(3, page.GetProperty("total").GetInt32());
        Assert.Contains(ControllerGroupsHost.Site + "about", page.GetProperty("table").GetString());
    }

    [Fact]
    public async Task AnchorTextExplorerGroupsLinksByTheirText()
    {
        var count = await fixture.PostJsonAsync("AnchorTextExplorer/QueryCount", new { websiteAuditCrawlId = Crawl, predicates = Array.Empty<object>() });
        // Two distinct texts: "Blog" on two links and "About us" on one.
        Assert.Equal(2, count.GetProperty("total").GetInt32());

        var page = await fixture.PostJsonAsync("AnchorTextExplorer/Query", new { websiteAuditCrawlId = Crawl, predicates = Array.Empty<object>(), pageIndex = 1, pageSize = 50 });
        var table = page.GetProperty("table").GetString()!;
        // "Blog", used by two links, must appear before "About us", used by one.
        Assert.True(table.IndexOf("Blog", StringComparison.Ordinal) < table.IndexOf("About us", StringComparison.Ordinal), table);
    }

    [Fact]
    public async Task HtmlTemplatesAreListedByNameAndRenamed()
    {
        var templates = (await fixture.GetJsonAsync($"HtmlTemplates/FetchTemplates?websiteAuditCrawlId={Crawl}")).EnumerateArray().ToList();
        // Article holds about and blog under template 202, and Homepage holds home under 101.
        // Article is expected first, so templates[0] is the one renamed.
        Assert.Equal([("Article", 2), ("Homepage", 1)], templates.Select(t => (t.GetProperty("name").GetString(), t.GetProperty("count").GetInt32())));

        var article = templates[0];
        // The rename names both the row id from the list and the template number. GetHtmlTemplate
        // then looks the template up by number.
        var rename = new { websiteAuditCrawlId = Crawl, id = article.GetProperty("id").GetInt32(), name = "Posts", templateNumber = 202 };
        Assert.True((await fixture.PostJsonAsync("HtmlTemplates/UpdateTemplateName", rename)).GetBoolean());
        var renamed = await fixture.GetJsonAsync($"HtmlTemplates/GetHtmlTemplate?websiteAuditCrawlId={Crawl}&templateNumber=202");
        Assert.Equal("Posts", renamed.GetProperty("name").GetString());
    }

    [Fact]
    public async Task CrawlMapHangsThePagesUnderTheirParent()
    {
        var graph = await fixture.PostJsonAsync("ForceDirectedGraphCrawl/BuildCrawl", new { websiteAuditCrawlId = Crawl });
        // One node per page, and one link from home to each of its two children.
        Assert.Equal(3, graph.GetProperty("nodes").GetArrayLength());
        Assert.Equal(2, graph.GetProperty("links").GetArrayLength());
    }

    [Fact]
    public async Task UrlKeywordsListAPagesSearchConsoleKeywordsBestPositionFirst()
    {
        // urlHash is sent as a string. pageSize 2 keeps the two best positions, 1.2 and 3.5, and
        // drops "cheap tools" at 9.
        var keywords = await fixture.PostJsonAsync("WebsiteAuditorKeywords/UrlKeywords", new { websiteAuditCrawlId = Crawl, urlHash = ControllerGroupsHost.HomeHash.ToString(), pageSize = 2 });
        Assert.Equal(["acme", "acme tools"], keywords.EnumerateArray().Select(k => k.GetProperty("keyword").GetString()));
    }

    [Fact]
    public async Task AQueuedCrawlShowsInTheQueueAndAMissingIdIsRefused()
    {
        // Id 0 is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await fixture.Host.Http.GetAsync("WebsiteAuditorProcess/QueueAudit?id=0")).StatusCode);
        (await fixture.Host.Http.GetAsync($"WebsiteAuditorProcess/QueueAudit?id={Crawl}")).EnsureSuccessStatusCode();

        var queued = Assert.Single((await fixture.GetJsonAsync("WebsiteAuditorProcess/Queue")).EnumerateArray());
        Assert.Equal(Crawl, queued.GetProperty("id").GetInt64());
        Assert.Equal("Website Audit for " + ControllerGroupsHost.Site, queued.GetProperty("displayName").GetString());
        // QueueCount answers a bare JSON value, compared through its text.
        Assert.Equal("1", (await fixture.GetJsonAsync("WebsiteAuditorProcess/QueueCount")).ToString());
    }

    // An export the program made is saved where the user picks; a file outside the program's folders is not copied.
    [Fact]
    public async Task SaveFileCopiesAnExportToTheChosenPlaceAndNoFileFromElsewhere()
    {
        var home = fixture.Host.DataHome.FullName;
        var export = Path.Combine(home, "Dalrotix", "Temp", "Export.xlsx");
        await File.WriteAllTextAsync(export, "export");
        await File.WriteAllTextAsync(Path.Combine(home, "notes.txt"), "notes");

        async Task<JsonElement> SaveAsync(string original, string chosen)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["originalFilePath"] = original, ["saveFilePath"] = chosen });
            // SaveFile takes form fields, not JSON. Its body is read without checking the status,
            // because the outcome is carried in isError.
            return await (await fixture.Host.Http.PostAsync("Application/SaveFile", form)).Content.ReadFromJsonAsync<JsonElement>();
        }

        Assert.False((await SaveAsync(export, Path.Combine(home, "Saved.xlsx"))).GetProperty("isError").GetBoolean());
        Assert.Equal("export", await File.ReadAllTextAsync(Path.Combine(home, "Saved.xlsx")));
        // notes.txt lies directly in the data home, outside the program's folders, so the copy is
        // refused and no file is made.
        Assert.True((await SaveAsync(Path.Combine(home, "notes.txt"), Path.Combine(home, "Copy.txt"))).GetProperty("isError").GetBoolean());
        Assert.False(File.Exists(Path.Combine(home, "Copy.txt")));
    }

    // The bundle holds the manifest and icon; the manifest starts the CLI the build placed in mcp-cli/
    // beside the program and lists the tools its MCP server serves.
    [Fact]
    public async Task ClaudeDesktopExtensionBundlesAManifestThatStartsTheCliBesideTheProgram()
    {
        var result = await fixture.PostJsonAsync("ClaudeDesktopExtension/Create", new { });
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());

        using var bundle = ZipFile.OpenRead(result.GetProperty("extensionPath").GetString()!);
        // The bundle must hold exactly these two entries.
        Assert.Equal(["icon.png", "manifest.json"], bundle.Entries.Select(e => e.FullName).Order());
        using var manifest = JsonDocument.Parse(bundle.GetEntry("manifest.json")!.Open());
        var cli = manifest.RootElement.GetProperty("server").GetProperty("mcp_config").GetProperty("command").GetString()!;
        // The command is an absolute path under the host process's working directory, so the
        // folder the test host launches from decides it.
        Assert.Equal(Path.Combine(fixture.Host.Process.StartInfo.WorkingDirectory, "mcp-cli", "Dalrotix.MCP.Cli"), cli);
        Assert.True(File.Exists(cli));
        // Only the presence of project_list among the tools is checked.
        Assert.Contains(manifest.RootElement.GetProperty("tools").EnumerateArray(), t => t.GetProperty("name").GetString() == "project_list");
    }
}
