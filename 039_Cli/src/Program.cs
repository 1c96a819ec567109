using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Client;
using Dalrotix.MCP.Abstractions.Extensions;
using ModelContextProtocol.Server;
using Dalrotix.MCP.Cli;

// dalrotix-mcp: the stdio <-> Streamable-HTTP bridge between an AI client and the
// Dalrotix localhost endpoint. It relays the upstream tool definitions verbatim:
// the bridge does not rename or redefine a single tool, so the names the
// desktop advertises are the names the client calls.
//
// Pipeline:
//   1. discover the desktop via the check endpoint
//   2. connect an MCP client over Streamable HTTP and advertise its tools verbatim
//   3. serve those tools to the client over stdio (no renames, no new schemas)
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // MCP stdio: stdout is the protocol channel, so diagnostics go to stderr.
        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            // The only provider discards everything, so the MCP transport's own logging can never
            // reach stdout and corrupt the protocol stream; bridge diagnostics go through Log
            // instead.
            builder.AddProvider(NullLoggerProvider.Instance);
        });

        // One HttpClient serves both the probe and the MCP transport; the transport is told it
        // does not own it, and the using here disposes it after the host stops.
        using var backendClient = new HttpClient();

        Log($"checking the Dalrotix desktop backend at {BackendUpstream.CheckUrl} ...");
        // Waits at most about six probes of two seconds each, plus half-second gaps between them,
        // before giving up.
        var backendReady = await BackendLivenessProbe.WaitUntilReadyAsync(
            backendClient,
            CancellationToken.None).ConfigureAwait(false);

        if (!backendReady)
        {
            // Exit with a clear message, so the MCP client sees a readable reason.
            Console.Error.WriteLine(
                "Dalrotix is not running. Start the Dalrotix desktop app, then reconnect your MCP client. " +
                $"(The CLI looked for the backend at {BackendUpstream.CheckUrl} and got no response.)");

            // A non-zero exit code lets the MCP client treat a missing desktop as a failed start
            // rather than an empty server.
            return 1;
        }

        Log($"backend is up; connecting MCP client at {BackendUpstream.McpUrl} ...");

        var transport = new HttpClientTransport(
            new HttpClientTransportOptions
            {
                Endpoint = new Uri(BackendUpstream.McpUrl),
            },
            backendClient,
            loggerFactory,
            ownsHttpClient: false);

        // Connecting happens before the host is built, so the tool, prompt and resource lists are
        // fixed at startup and never refreshed while serving.
        var upstream = await McpClient.CreateAsync(transport).ConfigureAwait(false);

        Log("connected; listing upstream tools ...");

        // Pass the upstream tools through verbatim: no renames, no descriptions
        // rewritten, no re-shaped schemas. A client therefore sees exactly the
        // tool names the desktop stamped, and a call is forwarded to the upstream
        // by its own name (see ForwardingMcpServerTool.InvokeAsync).
        var upstreamTools = await upstream.ListToolsAsync().ConfigureAwait(false);
        Log($"upstream advertises {upstreamTools.Count} tool(s): {string.Join(", ", upstreamTools.Select(tool => tool.Name))}");

        var forwardedTools = new List<McpServerTool>();
        foreach (var upstreamTool in upstreamTools)
        {
            // Tools are listed without a try, so a failing tools/list ends the process, unlike
            // prompts and resources.
            forwardedTools.Add(new ForwardingMcpServerTool(upstreamTool, Log));
        }

        // Relay the upstream's prompts and resources the same way the tools are relayed:
        // verbatim. The CLI tolerates a server that advertises none, so such a desktop
        // still connects cleanly.
        var forwardedPrompts = new List<McpServerPrompt>();
        try
        {
            var upstreamPrompts = await upstream.ListPromptsAsync().ConfigureAwait(false);
            Log($"upstream advertises {upstreamPrompts.Count} prompt(s): {string.Join(", ", upstreamPrompts.Select(prompt => prompt.Name))}");
            foreach (var upstreamPrompt in upstreamPrompts)
            {
                forwardedPrompts.Add(new ForwardingMcpServerPrompt(upstreamPrompt, Log));
            }
        }
        catch (Exception ex)
        {
            // A server that advertises no prompts either lists an empty set or rejects
            // prompts/list; both leave nothing for this CLI to relay.
            Log($"upstream advertises no prompts (or prompts/list is unsupported): {ex.Message}");
        }

        var forwardedResources = new List<McpServerResource>();
        try
        {
            var upstreamResources = await upstream.ListResourcesAsync().ConfigureAwait(false);
            Log($"upstream advertises {upstreamResources.Count} resource(s): {string.Join(", ", upstreamResources.Select(resource => resource.Uri))}");
            foreach (var upstreamResource in upstreamResources)
            {
                forwardedResources.Add(new ForwardingMcpServerResource(upstreamResource, Log));
            }
        }
        catch (Exception ex)
        {
            Log($"upstream advertises no resources (or resources/list is unsupported): {ex.Message}");
        }

        var builder = Host.CreateApplicationBuilder(args);

        // Clearing the host's default providers keeps console logging off stdout, which is
        // reserved for the stdio protocol.
        builder.Logging.ClearProviders();

        var mcpBuilder = builder.Services
            .AddMcpServer(McpServerOptionsExtensions.ConfigureDefaults)
            .WithStdioServerTransport()
            .WithTools(forwardedTools);

        // Prompt and resource capabilities are registered only when something was relayed, so an
        // empty upstream list advertises no such capability.
        if (forwardedPrompts.Count > 0)
        {
            mcpBuilder.WithPrompts(forwardedPrompts);
        }

        if (forwardedResources.Count > 0)
        {
            mcpBuilder.WithResources(forwardedResources);
        }

        Log("serving forwarded tools, prompts and resources over stdio ...");

        var app = builder.Build();
        // Runs until the stdio client disconnects or the host is stopped; only then does Main
        // return 0.
        await app.RunAsync().ConfigureAwait(false);

        return 0;
    }

    internal static void Log(string message) =>
        Console.Error.WriteLine($"[dalrotix-mcp] {message}");
}
