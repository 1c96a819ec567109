using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CsvHelper;
using Dalrotix.Tests.Start;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.AuditJob;

/// <summary>
/// The hints of the two crawls of the loopback site (<see cref="TwoCrawlsOfTheLoopbackSite"/>) as the running program
/// answers for them: the first crawl's through the section views, the statistics, the data explorer and a hint
/// export; the second crawl's against the first through compare, lost &amp; found and the project's hint history.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class HintsOfTheLoopbackCrawlsTests(TwoCrawlsOfTheLoopbackSite crawls) : IClassFixture<TwoCrawlsOfTheLoopbackSite>
{
    private long First => crawls.First.Id;

    private long Second => crawls.Second.Id;

    [Fact]
    public async Task The_crawl_raises_the_hints_its_faults_call_for_and_no_others()
    {
        // The statistics step and the exports at the end of each crawl (the audit summary among them) logged no error.
        Assert.DoesNotContain(crawls.Run.Logger.Events, e => e.Level >= LogEventLevel.Error);

        // Every SEO hint that fired (issues and potential issues), with its URL count.
        var seo = await GetAsync($"WebsiteAuditorReport/GetSectionHints?websiteAuditCrawlId={First}&sectionName=SEO");
        Assert.Equal(new Dictionary<string, int>
        {
            // The 404, the redirect and the page that links to it.
            ["InternalBrokenUrls"] = 1, ["InternalRedirectedUrls"] = 1, ["UrlsLinkingToRedirectingUrls"] = 1,
            // The missing title, the too-short title, the missing meta description.
            ["TitleMissing"] = 1, ["TitleTooShort"] = 1, ["MetaDescriptionMissing"] = 1,
            // The page missing from the sitemap, and the internal 404, redirect and disallowed URL, which no sitemap names either.
            ["NotFoundInSitemaps"] = 4,
            // The page only the sitemap names, the URL robots.txt disallows, the URLs one link leads to, and no
            // analytics or tag manager code on any page.
            ["OrphanedUrls"] = 1, ["InternalDisallowedUrls"] = 1, ["UrlsWithOnlyOneFollowedLink"] = 6,
            ["NoGoogleAnalyticsCodeFound"] = 7, ["NoGoogleTagManagerCodeFound"] = 7,
            // No page carries Open Graph or X card tags.
            ["OpenGraphTagsMissing"] = 7, ["XCardsMissing"] = 7,
        }, Raised(seo));

        // The data explorer by hint id answers the URLs of each fault.
        Assert.Equal(["missing"], await ExplorerAsync("InternalBrokenUrls"));
        Assert.Equal(["old"], await ExplorerAsync("InternalRedirectedUrls"));
        Assert.Equal([""], await ExplorerAsync("UrlsLinkingToRedirectingUrls"));
        Assert.Equal(["product"], await ExplorerAsync("TitleMissing"));
        Assert.Equal([""], await ExplorerAsync("TitleTooShort"));
        Assert.Equal(["blog/first-post"], await ExplorerAsync("MetaDescriptionMissing"));
        string[] notInSitemaps = ["missing", "old", "private/x", "product"];
        Assert.Equal(notInSitemaps, await ExplorerAsync("NotFoundInSitemaps"));

        // The crawl's export of that hint holds the same URLs.
        var export = await crawls.Host.Http.PostAsJsonAsync("WebsiteAuditorExports/IsHintExportGenerated", new { websiteAuditCrawlId = First, name = "NotFoundInSitemaps" });
        var path = (await export.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("exportPath").GetString()!;
        using var reader = new CsvReader(new StreamReader(await crawls.Host.Http.GetStreamAsync("WebsiteAuditorExports/GetExport?path=" + Uri.EscapeDataString(path))), CultureInfo.InvariantCulture);
        reader.Read();
        reader.ReadHeader();
        var exported = new List<string>();
        while (reader.Read())
        {
            exported.Add(SitePath(reader.GetField("URL")!));
        }

        Assert.Equal(notInSitemaps, exported.Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task Section_views_and_statistics_count_the_faults_with_their_coverage_and_scores()
    {
        // A section, and the ten hints of TOP SEO (four of them fired).
        var onPage = await GetAsync($"WebsiteAuditorReport/GetSectionHints?websiteAuditCrawlId={First}&sectionName=On%20Page");
        Assert.Equal(["MetaDescriptionMissing", "NoGoogleAnalyticsCodeFound", "NoGoogleTagManagerCodeFound", "TitleMissing", "TitleTooShort"], Raised(onPage).Keys.Order(StringComparer.Ordinal));
        var topSeo = await GetAsync($"WebsiteAuditorReport/GetSectionHints?websiteAuditCrawlId={First}&sectionName=TOP%20SEO");
        Assert.Equal(10, topSeo.GetArrayLength());
        Assert.Equal(new Dictionary<string, int> { ["InternalBrokenUrls"] = 1, ["TitleMissing"] = 1, ["OrphanedUrls"] = 1, ["InternalRedirectedUrls"] = 1 }, Raised(topSeo));

        // Coverages are of the 10 internal URLs, or of the 7 indexable HTML pages for the on-page hints.
        var first = await GetAsync($"WebsiteAuditorReport/GetHintStatistics?websiteAuditCrawlId={First}");
        Assert.Equal((10, 7, 1, 10m, 1, 14.29m, 1, 14.29m, 4), (Int(first, "internalUrls"), Int(first, "indexableHtmlUrls"), Int(first, "internalBrokenUrls"),
            first.GetProperty("internalBrokenUrlsCoverage").GetDecimal(), Int(first, "titleTooShort"), first.GetProperty("titleTooShortCoverage").GetDecimal(),
            Int(first, "metaDescriptionMissing"), first.GetProperty("metaDescriptionMissingCoverage").GetDecimal(), Int(first, "notFoundInSitemaps")));

        // With the home page's title mended and the first post gone, the On Page score rises; the faults of the
        // other sections stay, and so do their scores.
        var second = await GetAsync($"WebsiteAuditorReport/GetHintStatistics?websiteAuditCrawlId={Second}");
        Assert.Equal((9, 0, 0, 1, 16.67m), (Int(second, "internalUrls"), Int(second, "titleTooShort"), Int(second, "metaDescriptionMissing"),
            Int(second, "titleMissing"), second.GetProperty("titleMissingCoverage").GetDecimal()));
        Assert.InRange(Int(first, "onPageScore"), 0, 99);
        Assert.True(Int(second, "onPageScore") > Int(first, "onPageScore"));
        foreach (var score in new[] { "internalUrlsScore", "redirectsScore", "linksScore" })
        {
            Assert.Equal(Int(first, score), Int(second, score));
        }
    }

    [Fact]
    public async Task The_second_crawl_reports_the_removed_page_and_the_hint_that_went_away()
    {
        // Compare: the changed counts of the two crawls.
        var compare = await (await crawls.Host.Http.PostAsJsonAsync("WebsiteAuditor/CompareCrawls",
            new { websiteAuditCrawlIdOne = First, websiteAuditCrawlIdTwo = Second })).Content.ReadAsStringAsync();
        var rows = Regex.Matches(compare, """label[^>]*>\s*(\d+)\s*</div></td>\s*<td class="cp-view">.*?viewUrls\(\$event, '(\w+)'.*?label[^>]*>\s*(\d+)\s*</div>""", RegexOptions.Singleline)
            .Select(m => (Id: m.Groups[2].Value, First: int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), Second: int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)))
            .ToHashSet();
        Assert.Contains(("InternalUrls", 10, 9), rows);
        Assert.Contains(("TitleTooShort", 1, 0), rows);
        Assert.Contains(("MetaDescriptionMissing", 1, 0), rows);
        Assert.Contains(("TitleMissing", 1, 1), rows);

        // Lost & found: the removed page is missing; the too-short title was fixed on a page that remained, the
        // missing meta description went with its page.
        var missing = await GetAsync($"WebsiteAuditorReportLostAndFound/GetLostAndFoundMissingUrls?websiteAuditCrawlId={Second}&offset=0&limit=250");
        Assert.Equal(["blog/first-post"], missing.GetProperty("data").EnumerateArray().Select(u => SitePath(u.GetProperty("url").GetString()!)));
        var hints = (await GetAsync($"WebsiteAuditorReportLostAndFound/GetLostAndFoundHintAggregates?websiteAuditCrawlId={Second}"))
            .GetProperty("data").EnumerateArray().ToDictionary(h => h.GetProperty("hintId").GetString()!);
        Assert.Equal((0, 1, 0), LostAndFound(hints["TitleTooShort"]));
        Assert.Equal((0, 0, 1), LostAndFound(hints["MetaDescriptionMissing"]));
        Assert.Equal((1, 0, 0), LostAndFound(hints["TitleMissing"]));

        // The project's hint history, oldest crawl first.
        var history = await GetAsync($"WebsiteAuditorReport/FetchHistoricalHintData?websiteAuditCrawlId={Second}");
        Assert.Equal([10, 9], history.GetProperty("internalUrls").GetProperty("series").EnumerateArray().Select(v => v.GetInt32()));
        Assert.Equal([1, 0], history.GetProperty("titleTooShort").GetProperty("series").EnumerateArray().Select(v => v.GetInt32()));
    }

    [Fact]
    public async Task The_lost_and_found_url_list_starts_at_the_first_row_when_no_offset_is_given()
    {
        var fromZero = await GetAsync($"WebsiteAuditorReportLostAndFound/GetLostAndFoundUrls?websiteAuditCrawlId={Second}&offset=0");
        var unset = await GetAsync($"WebsiteAuditorReportLostAndFound/GetLostAndFoundUrls?websiteAuditCrawlId={Second}");
        Assert.NotEmpty(fromZero.GetProperty("data").EnumerateArray());
        Assert.Equal(fromZero.GetProperty("data").ToString(), unset.GetProperty("data").ToString());
    }

    [Fact]
    public async Task All_hints_with_passes_lists_the_sections_of_the_crawl()
    {
        var all = await GetAsync($"WebsiteAuditorReport/GetAllHintsWithPasses?websiteAuditCrawlId={First}");
        Assert.Contains(all.GetProperty("sectionHints").EnumerateArray(), s => s.GetProperty("name").GetString() == "On Page");
    }

    private Task<JsonElement> GetAsync(string path) => crawls.Host.Http.GetFromJsonAsync<JsonElement>(path);

    /// <summary>The hints of a hint list that fired and are no insight, with their URL counts.</summary>
    private static Dictionary<string, int> Raised(JsonElement hints) => hints.EnumerateArray()
        .Where(h => h.GetProperty("urls").GetInt32() > 0 && h.GetProperty("warningType").GetString() != "Insight")
        .ToDictionary(h => h.GetProperty("id").GetString()!, h => h.GetProperty("urls").GetInt32());

    /// <summary>The paths of the URLs the data explorer lists for a hint of the first crawl.</summary>
    private async Task<IEnumerable<string>> ExplorerAsync(string hintId)
    {
        var response = await crawls.Host.Http.PostAsJsonAsync("WebsiteAuditorReportExplorer/Query", new { websiteAuditCrawlId = First, hintId, pageIndex = 1, pageSize = 50 });
        var table = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ids").GetString()!;
        return Regex.Matches(table, "class=\"row-url\" title=\"([^\"]*)\"").Select(m => SitePath(m.Groups[1].Value)).Order(StringComparer.Ordinal);
    }

    private string SitePath(string url) => url[crawls.Site.Url.Length..];

    private static int Int(JsonElement statistics, string name) => statistics.GetProperty(name).GetInt32();

    private static (int Remained, int Removed, int Missing) LostAndFound(JsonElement hint) =>
        (hint.GetProperty("remained").GetInt32(), hint.GetProperty("removed").GetInt32(), hint.GetProperty("missing").GetInt32());
}
