using System.Net.Http.Json;
using System.Text.Json;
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
        await using var host = await DesktopHost.StartAsync();
        Assert.True((await host.SignInAsync()).IsSuccessStatusCode);

        var created = await host.Http.PostAsJsonAsync("WebsiteAuditor/CreateWebsiteAudit",
            new { name = "loopback", url = "http://127.0.0.1:9/", settings = new { }, preAuditResults = new { } });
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
        for (var i = 0; i < 40 && reason == ""; i++)
        {
            await Task.Delay(500);
            var settings = JsonDocument.Parse(await host.Http.GetStringAsync("Settings/GetSettings")).RootElement;
            reason = settings.TryGetProperty("reasonForQueuedAudits", out var value) ? value.GetString() ?? "" : "";
        }

        Assert.StartsWith("Your license is invalid or has expired.", reason);
        var queue = await host.Http.GetStringAsync("WebsiteAuditorProcess/Queue");
        Assert.Contains($"\"id\":{crawlId}", queue);
    }
}
