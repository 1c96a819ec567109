/*
 * Starts the desktop MCP server on a free loopback port with an empty configuration, connects a
 * real MCP client over HTTP, and compares what the server lists with what the registered
 * IMcpManifestMetadataProvider reports. Tool and prompt names are sorted before comparing, so only
 * the sets must match. The argument names of the audit_report prompt are compared in order.
 */
using Dalrotix.Api.Auth;
using Dalrotix.Core.Mcp;
using Dalrotix.MCP.Desktop.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using Xunit;

namespace Dalrotix.Tests.Mcp;

/// <summary>
/// The Claude Desktop extension's manifest is baked from the metadata provider the desktop MCP server
/// registers; it must list exactly the tools and prompts that server serves on its relay host.
/// </summary>
public sealed class DesktopMcpManifestTests
{
    [Fact]
    public async Task ManifestMetadata_ListsWhatTheDesktopMcpServerServes()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port, and app.Urls gives the bound address once the
        // app has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<Serilog.ILogger>(Serilog.Core.Logger.None);
        builder.Services.AddDalrotixMcpDesktop();
        builder.Services.AddDalrotixApiAuth(new ConfigurationBuilder().Build());
        await using var app = builder.Build();
        app.MapDalrotixMcpDesktop();
        await app.StartAsync();

        using var http = new HttpClient();
        // Requests carry a relay-style Host header instead of the loopback address the client
        // connects to.
        http.DefaultRequestHeaders.Host = "machine-1.mcp.dalrotix.com";
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(
            new HttpClientTransportOptions { Endpoint = new Uri(app.Urls.First() + "/mcp") }, http));

        var metadata = app.Services.GetRequiredService<IMcpManifestMetadataProvider>();
        var tools = await client.ListToolsAsync();
        var prompts = await client.ListPromptsAsync();

        // Sorting both sides makes the comparison ignore the order in which the server and the
        // provider list their items.
        Assert.Equal(tools.Select(t => t.Name).Order(), metadata.GetTools().Select(t => t.Name).Order());
        Assert.Equal(prompts.Select(p => p.Name).Order(), metadata.GetPrompts().Select(p => p.Name).Order());
        Assert.Equal(
            prompts.Single(p => p.Name == "audit_report").ProtocolPrompt.Arguments!.Select(a => a.Name),
            metadata.GetPrompts().Single(p => p.Name == "audit_report").Arguments);
    }
}
