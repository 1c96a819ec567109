/*
 * Hosts a real MCP server over streamable HTTP on a free loopback port and calls one probe tool
 * that requires audits:read. A test middleware, added before MapMcp, turns request headers into
 * the AuthContext that the scope check reads. One test then checks four callers: anonymous, an API
 * key, a bearer with other scopes, and a bearer with the wildcard.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Dalrotix.Api.Auth;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.MCP.Authorization;
using Xunit;

namespace Dalrotix.Tests.Api;

/// <summary>
/// The MCP tool-call scope check (WithMcpAuthorization(false), as the desktop MCP server sets it up)
/// over the streamable HTTP endpoint on 127.0.0.1, with the auth services AddDalrotixApiAuth registers.
/// </summary>
public sealed class McpScopeTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; DisposeAsync skips disposal if the app was never built.
    /// </summary>
    private WebApplication? _app;
    private Uri? _endpoint;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system choose a free port; the bound address is read from Urls
        // after start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<ILicenseContext>(new LocalLicenseContext(() => "machine-1", () => true));
        builder.Services.AddDalrotixApiAuth(new ConfigurationBuilder().Build());
        // ProbeTools supplies the one tool, probe, which needs the audits:read scope.
        builder.Services.AddMcpServer().WithHttpTransport().WithMcpAuthorization(false).WithTools<ProbeTools>();

        _app = builder.Build();
        // Stands where AuthenticationMiddleware puts the caller: an OAuth bearer principal whose
        // granted scopes come in a test header.
        _app.Use(async (context, next) =>
        {
            // Without this header nothing is stored, so the call reaches the scope check
            // unauthenticated.
            if (context.Request.Headers.TryGetValue("X-Test-Scopes", out var granted))
            {
                // Any X-Test-Kind other than ApiKey yields a Bearer credential.
                var kind = context.Request.Headers["X-Test-Kind"] == "ApiKey" ? AuthCredentialKind.ApiKey : AuthCredentialKind.Bearer;
                // The scopes arrive space-separated and are expanded, so "audits:*" is expected to
                // cover audits:read.
                var principal = new AuthPrincipal(
                    "user-1", null, kind, null, AuthScopes.Expand(granted.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                // Stored under the key the scope check reads; this middleware is added before
                // MapMcp, so it runs before the tool endpoint.
                context.Items[AuthContext.HttpContextItemKey] =
                    context.RequestServices.GetRequiredService<IAuthContextFactory>().Create(principal);
            }

            await next(context);
        });
        _app.MapMcp("/mcp");
        await _app.StartAsync();

        // Urls holds the real port only after StartAsync has bound it.
        var address = _app.Urls.First();
        _endpoint = new Uri(address + "/mcp");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }

    [Fact]
    public async Task A_tool_call_needs_an_oauth_bearer_holding_the_tools_scope()
    {
        var anonymous = await CallProbeAsync(null);
        Assert.True(anonymous.IsError);
        Assert.Equal("The caller is not authenticated.", Text(anonymous));

        // The API key holds exactly the needed scope and is still refused, because MCP accepts
        // only bearer credentials.
        var apiKey = await CallProbeAsync("audits:read", kind: "ApiKey");
        Assert.True(apiKey.IsError);
        Assert.Equal("MCP requires an OAuth bearer token.", Text(apiKey));

        // Neither of these scopes expands to audits:read.
        var otherScope = await CallProbeAsync("projects:read audit-data:*");
        Assert.True(otherScope.IsError);
        Assert.Equal("The caller lacks the required scope 'audits:read'.", Text(otherScope));

        var granted = await CallProbeAsync("audits:*");
        // IsError may be null on success, hence the check against true rather than an assert that
        // it is false.
        Assert.NotEqual(true, granted.IsError);
        Assert.Equal("probed", Text(granted));
    }

    /// <summary>
    /// Uses a fresh client per call so each call sends its own headers; with no scopes, neither
    /// test header is sent.
    /// </summary>
    private async Task<CallToolResult> CallProbeAsync(string? scopes, string kind = "Bearer")
    {
        var headers = new Dictionary<string, string>();
        if (scopes is not null)
        {
            headers["X-Test-Scopes"] = scopes;
            headers["X-Test-Kind"] = kind;
        }

        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = _endpoint!,
            AdditionalHeaders = headers,
        }));
        return await client.CallToolAsync("probe");
    }

    /// <summary>
    /// Returns the text of the first text block, or null if the result has none.
    /// </summary>
    private static string? Text(CallToolResult result) => result.Content.OfType<TextContentBlock>().FirstOrDefault()?.Text;

    [McpServerToolType]
    public sealed class ProbeTools
    {
        [McpServerTool(Name = "probe")]
        [Description("Answers when the caller may read audits.")]
        [RequiresScope(AuthScopes.AuditsRead)]
        public static string Probe() => "probed";
    }
}
