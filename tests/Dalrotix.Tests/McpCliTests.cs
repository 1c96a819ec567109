using System.Diagnostics;
using Xunit;

namespace Dalrotix.Tests;

[Collection(Start.SingleInstanceCollection.Name)]
public class McpCliTests
{
    // The bridge as an MCP client starts it: with nothing on the back end's port it must fail the
    // start with its reason on stderr and keep stdout (the protocol channel) clean.
    [Fact]
    public async Task ExitsWithReasonWhenTheDesktopIsNotRunning()
    {
        var cli = Path.Combine(AppContext.BaseDirectory, "Dalrotix.MCP.Cli.dll");
        var start = new ProcessStartInfo("dotnet", $"\"{cli}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await process.WaitForExitAsync(timeout.Token);

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("Dalrotix is not running", await stderr);
        Assert.Equal("", await stdout);
    }
}
