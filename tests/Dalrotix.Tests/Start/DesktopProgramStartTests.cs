using System.Diagnostics;
using Dalrotix.Stubs.LicenseServer;
using Xunit;

namespace Dalrotix.Tests.Start;

/// <summary>
/// Starts the built desktop back end (build/Dalrotix.Desktop) as its own process with a temporary
/// data directory, every backend address on this machine (the licensing stand-in; MCP auth and
/// relay on a closed loopback port), and reads its fixed localhost port 10401.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class DesktopProgramStartTests
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    [Fact]
    public async Task TheProgramStartsServesCheckAndHealthAndStopsCleanlyOnSigterm()
    {
        await using var licensing = await LicenseServerStandIn.StartAsync();
        using var program = StartProgram(licensing.BaseAddress, skipSingleInstance: true);
        try
        {
            Assert.Equal("\"ready\"", await WaitForCheckAsync(program));
            var health = await Http.GetAsync("http://127.0.0.1:10401/health/check");
            Assert.True(health.IsSuccessStatusCode);
            Assert.Contains("Healthy", await health.Content.ReadAsStringAsync());

            if (!OperatingSystem.IsWindows())
            {
                Process.Start("kill", $"-TERM {program.Id}")!.WaitForExit();
                Assert.True(program.WaitForExit(30_000), "the program did not stop on SIGTERM");
                Assert.Equal(0, program.ExitCode);
            }
        }
        finally
        {
            Stop(program);
        }
    }

    [Fact]
    public async Task ASecondStartExitsWithZeroWhileTheFirstRuns()
    {
        await using var licensing = await LicenseServerStandIn.StartAsync();
        using var first = StartProgram(licensing.BaseAddress, skipSingleInstance: false);
        try
        {
            Assert.Equal("\"ready\"", await WaitForCheckAsync(first));

            using var second = StartProgram(licensing.BaseAddress, skipSingleInstance: false);
            Assert.True(second.WaitForExit(60_000), "the second start did not exit");
            Assert.Equal(0, second.ExitCode);

            Assert.False(first.HasExited);
            Assert.Equal("\"ready\"", await Http.GetStringAsync("http://127.0.0.1:10401/check"));
        }
        finally
        {
            Stop(first);
        }
    }

    private static Process StartProgram(Uri licensingBaseAddress, bool skipSingleInstance)
    {
        var dataHome = Directory.CreateTempSubdirectory("dalrotix-start-");
        var info = new ProcessStartInfo("dotnet", $"\"{DesktopDll()}\"")
        {
            WorkingDirectory = Path.GetDirectoryName(DesktopDll())!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.Environment["XDG_DATA_HOME"] = dataHome.FullName;
        info.Environment["HOME"] = dataHome.FullName;
        info.Environment["DALROTIX_SKIP_SINGLE_INSTANCE"] = skipSingleInstance ? "1" : null;
        info.Environment["Dalrotix__Backend__DesktopApiBaseUrl"] = licensingBaseAddress.ToString();
        info.Environment["Dalrotix__Backend__McpAuthBaseUrl"] = "http://127.0.0.1:9/";
        info.Environment["Dalrotix__Backend__RelayWebSocketBaseUrl"] = "ws://127.0.0.1:9/";

        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static async Task<string> WaitForCheckAsync(Process program)
    {
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline)
        {
            Assert.False(program.HasExited, $"the program exited with {(program.HasExited ? program.ExitCode : 0)} before serving /check");
            try
            {
                return await Http.GetStringAsync("http://127.0.0.1:10401/check");
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                await Task.Delay(500);
            }
        }

        throw new TimeoutException("/check did not answer within 120 s");
    }

    private static void Stop(Process process)
    {
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(30_000);
        }
    }

    // build/Dalrotix.Desktop/bin/<Configuration>/net10.0/Dalrotix.Desktop.dll, the configuration
    // this test assembly was built in.
    private static string DesktopDll()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = testBin.Parent!.Name;
        var root = testBin;
        while (!File.Exists(Path.Combine(root.FullName, "Dalrotix.sln")))
        {
            root = root.Parent!;
        }

        return Path.Combine(root.FullName, "build", "Dalrotix.Desktop", "bin", configuration, testBin.Name, "Dalrotix.Desktop.dll");
    }
}
