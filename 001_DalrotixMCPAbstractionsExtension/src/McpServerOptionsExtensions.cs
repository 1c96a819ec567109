/*
 * Builds the MCP server's identity and the guidance text that clients receive for a read-only
 * crawl and audit data service. DefaultMcpServerOptions creates fresh options carrying ServerInfo,
 * whose icon is an embedded PNG turned into a data URI, plus the instruction text.
 * ConfigureDefaults copies just those two properties onto options the caller already holds and
 * leaves every other setting as it was. The icon is read from the assembly once, on first use, so
 * a missing resource only fails when options are first built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Abstractions.Extensions;

public static class McpServerOptionsExtensions
{
    /// <summary>
    /// The manifest resource name must match what the build assigns the embedded file, or the first
    /// icon load throws.
    /// </summary>
    const string IconResourceName = "Dalrotix.MCP.Abstractions.Resources.dalrotix-icon-512.png";

    /// <summary>
    /// Sent to clients as server instructions so they resolve project and audit ids in order
    /// instead of guessing them.
    /// </summary>
    private const string ServerInstructions =
        "Dalrotix MCP tools expose **read-only** crawl and audit data from the signed-in Dalrotix account (Cloud workspace or Desktop machine). They cannot start, pause, stop, or delete crawls or change settings.\r\n\r\nData is organised as Projects → Audits → results. Almost every tool needs an id from an earlier call:\r\n1. Resolve the project first. If the user named a project or URL, call project_list; if they did not, ask which project they mean. Never invent a projectId.\r\n2. For crawl results (hints, insights, reports, URLs, lost & found), call project_audit_list and take the auditId of a **finished** audit before any audit_* tool. Never invent an auditId.\r\nPrefer sequential id resolution; avoid parallel guesses of missing ids.\r\nIf a call returns a *_not_found or not-finished error, follow the recovery step in the error message instead of retrying with a guessed id.\r\n\r\nDesktop: if tools fail because the machine or relay is offline, tell the user to open Dalrotix Desktop, ensure it is signed in and online, then retry — do not invent project or audit data.\r\n\r\nWhen building a report or dashboard, use the populated sections of every payload you fetch. If the user asked only for a subset (e.g. executive summary), state what you included and omitted and offer the rest. Never silently discard populated data.";

    public static McpServerOptions DefaultMcpServerOptions()
    {
        var options = new McpServerOptions();

        options.ServerInfo = new Implementation
        {
            Name = "Dalrotix MCP Server",
            Title = "Dalrotix",
            Version = "1.0.0",
            Description = "Dalrotix MCP Server with tools to help build audit reports and dashboards.",
            WebsiteUrl = "https://dalrotix.example",
            Icons =
            [
                new Icon
                {
                    // Reading Value here triggers the one-time resource load on the first call;
                    // later calls reuse the cached string.
                    Source = IconDataUri.Value,
                    MimeType = "image/png",
                    Sizes = ["512x512"],
                },
            ],
        };

        options.ServerInstructions = ServerInstructions;

        return options;
    }

    public static void ConfigureDefaults(McpServerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Defaults are rebuilt on every call, so each options object gets its own Implementation
        // instance.
        var defaults = DefaultMcpServerOptions();
        options.ServerInfo = defaults.ServerInfo;
        options.ServerInstructions = defaults.ServerInstructions;
    }

    /// <summary>
    /// With Lazy's default thread-safe mode the resource is read at most once; if loading throws,
    /// the exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<string> IconDataUri = new(() =>
    {
        using var stream = typeof(McpServerOptionsExtensions).Assembly.GetManifestResourceStream(IconResourceName)
            ?? throw new InvalidOperationException($"Embedded MCP icon '{IconResourceName}' was not found.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // Produces "data:image/png;base64," followed by the encoded bytes, which clients can
        // display without fetching any URL.
        return $"data:image/png;base64,{Convert.ToBase64String(memory.ToArray())}";
    });
}
