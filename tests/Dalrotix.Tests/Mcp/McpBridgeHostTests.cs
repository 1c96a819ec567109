using System.Diagnostics;
using System.Net;
using System.Text;
using Dalrotix.Tests.Start;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.Mcp;

/// <summary>
/// The desktop's /mcp (127.0.0.1:10443) and the dalrotix-mcp bridge against the running program. /mcp is
/// relay-only (RelayProofGuard): a request must carry the installation id of the live relay session, and
/// that session starts only behind the relay licence gate, which the licensing stand-in never opens.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class McpBridgeHostTests
{
    private const string Initialize =
        """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""";

    [Fact]
    public async Task TheBridgeAndRelayShapedCallsAreRefusedWithoutARelaySession_TheMachineClientIsRegistered()
    {
        await using var host = await DesktopHost.StartAsync();

        // The bridge as an MCP client starts it: it finds the desktop, and its connect to /mcp is refused
        // with the guard's own reason; stdout, the protocol channel, stays clean.
        var cli = Path.Combine(AppContext.BaseDirectory, "Dalrotix.MCP.Cli.dll");
        using var bridge = Process.Start(new ProcessStartInfo("dotnet", $"\"{cli}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var stdout = bridge.StandardOutput.ReadToEndAsync();
        var stderr = bridge.StandardError.ReadToEndAsync();
        await bridge.StandardInput.WriteLineAsync(Initialize);
        await bridge.StandardInput.FlushAsync();
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
        {
            await bridge.WaitForExitAsync(timeout.Token);
        }

        Assert.NotEqual(0, bridge.ExitCode);
        Assert.Contains("backend is up", await stderr);
        Assert.Contains("forbidden_non_relay_request", await stderr);
        Assert.Equal("", await stdout);

        // The form a relayed request takes (public host of an installation, relay header) is refused the
        // same way: no relay session holds an installation id to match.
        using var mcp = new HttpClient();
        using var relayed = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:10443/mcp")
        {
            Content = new StringContent(Initialize, Encoding.UTF8, "application/json"),
        };
        relayed.Headers.Host = "0123456789abcdef0123456789abcdef.mcp.dalrotix.com";
        relayed.Headers.Add("X-Dalrotix-Relay", "0123456789abcdef0123456789abcdef");
        relayed.Headers.Accept.ParseAdd("application/json");
        relayed.Headers.Accept.ParseAdd("text/event-stream");
        using var refused = await mcp.SendAsync(relayed);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("forbidden_non_relay_request", await refused.Content.ReadAsStringAsync());

        // DesktopMcpClientRegistrar bound this machine as the OAuth client the relay's loopback bearer
        // minter authenticates as: its id is known to /oauth/token, a wrong secret is refused.
        // The registrar's hosted service may finish after /check answers, so an unknown client id is retried.
        var machineId = await MachineIdAsync(host);
        var answer = "";
        for (var attempt = 0; attempt < 60; attempt++)
        {
            using var token = await host.Http.PostAsync("oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = machineId,
                ["client_secret"] = "not-the-derived-secret",
                ["scope"] = "projects:read",
            }));
            answer = await token.Content.ReadAsStringAsync();
            if (!answer.Contains("The specified 'client_id' is invalid."))
            {
                break;
            }

            await Task.Delay(1000);
        }

        Assert.Contains("invalid_client", answer);
        Assert.Contains("The specified client credentials are invalid.", answer);
    }

    // The registrar runs while the host starts; read the machine id from the settings record once it is there.
    private static async Task<string> MachineIdAsync(DesktopHost host)
    {
        var database = Path.Combine(host.DataHome.FullName, "Dalrotix", "Dalrotix.sb");
        await using var connection = new SqliteConnection($"Data Source={database};Mode=ReadOnly;Pooling=False");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT MachineId FROM Settings WHERE MachineId IS NOT NULL LIMIT 1";
        return Assert.IsType<string>(await command.ExecuteScalarAsync());
    }
}
