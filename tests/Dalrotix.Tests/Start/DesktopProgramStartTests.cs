using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Dalrotix.Tests.Start;

/// <summary>
/// The desktop back end as its own process (<see cref="DesktopHost"/>): it serves /check and
/// /health/check, stops cleanly, and a second start leaves the first one running; it reads its
/// feature flags and its IP address from the licensing stand-in.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class DesktopProgramStartTests
{
    [Fact]
    public async Task TheProgramStartsServesCheckAndHealthAndStopsCleanlyOnSigterm()
    {
        // Disposal calls Stop, which does nothing once the process has exited, so the SIGTERM
        // branch below can stop the program first without clashing with cleanup.
        await using var host = await DesktopHost.StartAsync();

        var health = await host.Http.GetAsync("health/check");
        Assert.True(health.IsSuccessStatusCode);
        Assert.Contains("Healthy", await health.Content.ReadAsStringAsync());

        if (!OperatingSystem.IsWindows())
        {
            // Windows has no kill command and no SIGTERM, so the clean-stop half runs only on
            // other systems. Exit code 0 within 30 s shows that the program handled the signal and
            // did not crash.
            Process.Start("kill", $"-TERM {host.Process.Id}")!.WaitForExit();
            Assert.True(host.Process.WaitForExit(30_000), "the program did not stop on SIGTERM");
            Assert.Equal(0, host.Process.ExitCode);
        }
    }

    [Fact]
    public async Task ASecondStartExitsWithZeroWhileTheFirstRuns()
    {
        // With skipSingleInstance false, DALROTIX_SKIP_SINGLE_INSTANCE is removed from the
        // environment, so the guard is active in both copies.
        await using var host = await DesktopHost.StartAsync(skipSingleInstance: false);

        using var second = host.StartAnother(skipSingleInstance: false);
        try
        {
            Assert.True(second.WaitForExit(60_000), "the second start did not exit");
            Assert.Equal(0, second.ExitCode);
        }
        finally
        {
            // If the second copy outlived the 60 s wait, it is killed here so it does not stay
            // alive.
            DesktopHost.Stop(second);
        }

        // The first copy must still be running and answering, not only the second copy exiting
        // with 0.
        Assert.False(host.Process.HasExited);
        Assert.Equal("\"ready\"", await host.Http.GetStringAsync("check"));
    }

    [Fact]
    public async Task AFlagTheLicensingStandInHasOnIsOnInTheProgramAndOthersStayOff()
    {
        var log = new ConcurrentQueue<string>();
        await using var host = await DesktopHost.StartAsync(output: log.Enqueue, flagsOn: ["social-report"]);
        (await host.SignInAsync()).EnsureSuccessStatusCode();

        // chrome-accessibility-engine is not in flagsOn, so the program must report it off rather
        // than fall back to on.
        Assert.True(await host.Http.GetFromJsonAsync<bool>("Features/IsEnabled?key=social-report"));
        Assert.False(await host.Http.GetFromJsonAsync<bool>("Features/IsEnabled?key=chrome-accessibility-engine"));
        var sections = (await host.Http.GetFromJsonAsync<JsonElement>("Settings/AllHints")).GetProperty("sectionHints").EnumerateArray();
        Assert.Contains(sections, s => s.GetProperty("name").GetString() == "Social");
        // A failed IP lookup shows up only in the log, so it is checked there.
        Assert.DoesNotContain(log, line => line.Contains("Failed to get IP Address"));
    }
}
