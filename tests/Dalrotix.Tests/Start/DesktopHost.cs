using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Stubs.LicenseServer;
using Xunit;

namespace Dalrotix.Tests.Start;

/// <summary>
/// The built desktop back end (build/Dalrotix.Desktop) started as its own process with a temporary
/// data directory and every backend address on this machine (the licensing stand-in; MCP auth and
/// relay on a closed loopback port). It serves on its fixed localhost port 10401 (MCP on 10443), so
/// tests that use it run in <see cref="SingleInstanceCollection"/>.
/// </summary>
public sealed class DesktopHost : IAsyncDisposable
{
    public const string BaseAddress = "http://127.0.0.1:10401/";

    /// <summary>The one account the licensing stand-in lets sign in.</summary>
    public const string Email = "user@example.test";

    public const string Password = "secret";

    private readonly LicenseServerStandIn _licensing;

    private DesktopHost(LicenseServerStandIn licensing, Process process, DirectoryInfo dataHome)
    {
        _licensing = licensing;
        Process = process;
        DataHome = dataHome;
    }

    public Process Process { get; }

    /// <summary>XDG_DATA_HOME and HOME of the program; its data folder is DataHome/Dalrotix.</summary>
    public DirectoryInfo DataHome { get; }

    public HttpClient Http { get; } = new() { BaseAddress = new Uri(BaseAddress), Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>flagsOn: the feature flags the licensing stand-in answers on (every other flag is off).</summary>
    public static async Task<DesktopHost> StartAsync(bool skipSingleInstance = true, IDictionary<string, string?>? environment = null, Action<string>? output = null, IEnumerable<string>? flagsOn = null)
    {
        var licensing = await LicenseServerStandIn.StartAsync(accountEmail: Email, accountPassword: Password, flagsOn: flagsOn);
        var dataHome = Directory.CreateTempSubdirectory("dalrotix-host-");
        var process = StartProgram(licensing.BaseAddress, dataHome, skipSingleInstance, environment, output);
        var host = new DesktopHost(licensing, process, dataHome);
        Assert.Equal("\"ready\"", await host.WaitForCheckAsync());
        return host;
    }

    /// <summary>Starts one more copy of the program on the same stand-in (for the single-instance guard).</summary>
    public Process StartAnother(bool skipSingleInstance) =>
        StartProgram(_licensing.BaseAddress, Directory.CreateTempSubdirectory("dalrotix-host-"), skipSingleInstance, null, null);

    /// <summary>Signs in through /Account/DesktopLogin and sends the JWT it returns on every later request.</summary>
    public async Task<HttpResponseMessage> SignInAsync(string email = Email, string password = Password)
    {
        var response = await Http.PostAsJsonAsync("Account/DesktopLogin", new { email, password });
        if (response.IsSuccessStatusCode)
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var token = body.RootElement.EnumerateObject().First(p => p.NameEquals("token") || p.NameEquals("Token")).Value.GetString();
            Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return response;
    }

    private static Process StartProgram(Uri licensingBaseAddress, DirectoryInfo dataHome, bool skipSingleInstance, IDictionary<string, string?>? environment, Action<string>? output)
    {
        var dll = DesktopDll();
        var info = new ProcessStartInfo("dotnet", $"\"{dll}\"")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.Environment["XDG_DATA_HOME"] = dataHome.FullName;
        info.Environment["HOME"] = dataHome.FullName;
        info.Environment["DALROTIX_SKIP_SINGLE_INSTANCE"] = skipSingleInstance ? "1" : null;
        info.Environment["Dalrotix__Backend__DesktopApiBaseUrl"] = licensingBaseAddress.ToString();
        info.Environment["Dalrotix__Backend__McpAuthBaseUrl"] = "http://127.0.0.1:9/";
        info.Environment["Dalrotix__Backend__RelayWebSocketBaseUrl"] = "ws://127.0.0.1:9/";
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>())
        {
            info.Environment[name] = value;
        }

        var process = Process.Start(info)!;
        // output, where given, receives the program's console lines (its log).
        process.OutputDataReceived += (_, e) => { if (e.Data != null) output?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) output?.Invoke(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private async Task<string> WaitForCheckAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(120);
        while (DateTime.UtcNow < deadline)
        {
            Assert.False(Process.HasExited, $"the program exited with {(Process.HasExited ? Process.ExitCode : 0)} before serving /check");
            try
            {
                return await Http.GetStringAsync("check");
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                await Task.Delay(500);
            }
        }

        throw new TimeoutException("/check did not answer within 120 s");
    }

    public static void Stop(Process process)
    {
        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(30_000);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Stop(Process);
        Process.Dispose();
        Http.Dispose();
        await _licensing.DisposeAsync();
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
