using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Tests.Start;
using Xunit;

namespace Dalrotix.Tests.AuditJob;

/// <summary>
/// The audit job from the running program, as the UI drives it: a project is created
/// (/WebsiteAuditor/CreateWebsiteAudit), an audit of it is started (/WebsiteAuditor/Start), and the
/// scheduler (AuditSchedulerHostedService) leaves it queued with its own licence reason, since the
/// licensing stand-in grants no licence.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class AuditQueueThroughHostTests
{
    [Fact]
    public async Task AStartedAuditStaysQueuedWithTheSchedulersLicenceReason()
    {
        await using var site = await LoopbackSite.StartAsync();
        await using var host = await DesktopHost.StartAsync();
        Assert.True((await host.SignInAsync()).IsSuccessStatusCode);

        // The checks the UI runs on a new URL: host resolution, the pre-audit, the robots.txt.
        var resolution = await PostJsonAsync(host, "WebsiteAuditor/CheckHostResolution", new { url = site.Url });
        Assert.True(resolution.GetProperty("isValid").GetBoolean());
        Assert.Equal(200, resolution.GetProperty("httpStatus").GetInt32());
        Assert.Equal("Home page of the loopback site", resolution.GetProperty("pageTitle").GetString());
        var preAudit = await PostJsonAsync(host, "WebsiteAuditor/PreAudit", new { url = site.Url, name = "loopback" });
        var preAuditResults = preAudit.GetProperty("preAuditResults");
        Assert.Equal(200, preAuditResults.GetProperty("statusCode").GetInt32());
        Assert.Equal(5, preAuditResults.GetProperty("responseHtmlLinks").GetInt32());
        var robots = await PostJsonAsync(host, "WebsiteAuditor/RobotTxtContents", new { url = site.Url, settings = new { } });
        Assert.Contains("Disallow: /private/", robots.GetProperty("contents").GetString());

        // The project as the pre-audit proposes it, with the pre-audit's results.
        var proposed = System.Text.Json.Nodes.JsonNode.Parse(preAudit.GetProperty("websiteAudit").GetRawText())!;
        proposed["preAuditResults"] = System.Text.Json.Nodes.JsonNode.Parse(preAuditResults.GetRawText());
        var created = await host.Http.PostAsync("WebsiteAuditor/CreateWebsiteAudit",
            new StringContent(proposed.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        var project = JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement;
        Assert.True(project.GetProperty("id").GetInt64() > 0);

        var started = await host.Http.PostAsync("WebsiteAuditor/Start",
            new StringContent(project.GetRawText(), System.Text.Encoding.UTF8, "application/json"));
        var startText = await started.Content.ReadAsStringAsync();
        Assert.True(started.IsSuccessStatusCode, startText);
        var crawl = JsonDocument.Parse(startText).RootElement.GetProperty("websiteAuditCrawl");
        var crawlId = crawl.GetProperty("id").GetInt64();
        Assert.True(crawlId > 0, startText);

        // The scheduler ticks every 5 s; its licence check writes the reason into the settings.
        var reason = "";
        for (var i = 0; i < 60 && reason == ""; i++)
        {
            await Task.Delay(500);
            var settings = JsonDocument.Parse(await host.Http.GetStringAsync("Settings/GetSettings")).RootElement;
            reason = settings.TryGetProperty("reasonForQueuedAudits", out var value) ? value.GetString() ?? "" : "";
        }

        Assert.StartsWith("Your license is invalid or has expired.", reason);
        var queue = JsonDocument.Parse(await host.Http.GetStringAsync("WebsiteAuditorProcess/Queue")).RootElement;
        var queued = Assert.Single(queue.EnumerateArray(), item => item.GetProperty("id").GetInt64() == crawlId);
        Assert.Equal((int)WebsiteAuditorStatus.Queued, queued.GetProperty("status").GetInt32());

        // Progress as the UI polls it; a request without a crawl id is refused.
        var progress = JsonDocument.Parse(await host.Http.GetStringAsync($"WebsiteAuditorProcess/GetWebsiteAuditorProgressStatistics?websiteAuditCrawlId={crawlId}")).RootElement;
        Assert.Equal(crawlId, progress.GetProperty("websiteAuditCrawlId").GetInt64());
        Assert.Equal("Queued", progress.GetProperty("jobStatus").GetString());
        Assert.Equal(0, progress.GetProperty("crawledLog").GetProperty("crawlCount").GetInt32());
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await host.Http.GetAsync("WebsiteAuditorProcess/GetWebsiteAuditorProgressStatistics")).StatusCode);
    }

    private static async Task<JsonElement> PostJsonAsync(DesktopHost host, string path, object body)
    {
        var response = await host.Http.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        return JsonDocument.Parse(text).RootElement.Clone();
    }
}
