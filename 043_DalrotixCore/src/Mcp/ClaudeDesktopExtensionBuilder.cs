using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dalrotix.Common.IO;
using Dalrotix.Core.Extensions;

namespace Dalrotix.Core.Mcp;

/// <summary>
/// Builds the Dalrotix MCP Claude Desktop Extension (<c>.mcpb</c> bundle) that lets a Claude
/// Desktop user launch the externalised <c>Dalrotix.MCP.Cli</c>: the bundle's <c>manifest.json</c>
/// declares the server and bakes the CLI's absolute installed path into its
/// <c>server.entry_point</c> and <c>server.mcp_config.command</c>.
///
/// The bundle lands inside the Dalrotix data folder.
///
/// <para>
/// Errors thrown while building (for example, when the bundled CLI binary cannot be located)
/// are intentionally allowed to propagate to the caller.
/// </para>
/// </summary>
public sealed class ClaudeDesktopExtensionBuilder
{
    /// <summary>
    /// Sub-folder under the running Dalrotix install that holds the externalised
    /// <c>Dalrotix.MCP.Cli</c> bundle.
    /// </summary>
    private static readonly string McpCliDirectoryName = "mcp-cli";

    /// <summary>
    /// Base file name of the externalised Dalrotix MCP CLI (without the platform
    /// extension). Used as the apphost name on non-Windows platforms.
    /// </summary>
    private static readonly string McpCliBaseName = "Dalrotix.MCP.Cli";
    /// <summary>
    /// Entry names are the archive paths Claude Desktop reads; the manifest and icon must sit at
    /// the bundle root under exactly these names.
    /// </summary>
    private static readonly string BundleFileName = "Dalrotix.mcpb";
    private static readonly string ManifestEntryName = "manifest.json";
    private static readonly string IconEntryName = "icon.png";
    /// <summary>
    /// Embedded resource names follow the default namespace plus folder path, so moving or renaming
    /// the resource files breaks the lookup at runtime.
    /// </summary>
    private static readonly string ManifestResourceName = "Dalrotix.Core.Mcp.Resources.manifest.json";
    private static readonly string IconResourceName = "Dalrotix.Core.Mcp.Resources.icon.png";

    private readonly Serilog.ILogger _logger;
    private readonly IMcpManifestMetadataProvider? _metadata;

    /// <summary>
    /// With no metadata provider the manifest drops its tools and prompts arrays and marks both as
    /// generated.
    /// </summary>
    public ClaudeDesktopExtensionBuilder(Serilog.ILogger logger, IMcpManifestMetadataProvider? metadata = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        // Tags every entry from this builder with a fixed source context, whatever context the
        // caller's logger carried.
        _logger = logger.ForContext("SourceContext", nameof(ClaudeDesktopExtensionBuilder));

        _metadata = metadata;
    }

    /// <summary>
    /// Resolves the absolute path of the externalised Dalrotix MCP CLI inside the
    /// <c>mcp-cli</c> folder of the running desktop install.
    ///
    /// The CLI is a native apphost — <c>Dalrotix.MCP.Cli.exe</c> on Windows and
    /// <c>Dalrotix.MCP.Cli</c> elsewhere.
    /// </summary>
    public static string ResolveMcpCliPath()
    {
        var apphostFileName = OperatingSystem.IsWindows()
            ? "Dalrotix.MCP.Cli.exe"
            : McpCliBaseName;

        // The path is rooted at the running app's base directory, so the bundle only points at the
        // CLI of the install that built it.
        var expectedPath = Path.Combine(AppContext.BaseDirectory, McpCliDirectoryName, apphostFileName);

        if (File.Exists(expectedPath))
        {
            return expectedPath;
        }

        throw new McpCliNotFoundException(expectedPath);
    }

    /// <summary>
    /// Builds the <c>.mcpb</c> bundle and writes it to the Dalrotix data folder. See
    /// <see cref="BuildInto"/> for the target-explicit variant.
    /// </summary>
    public string Build(Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // This overload logs directory resolution to the caller's logger, while the build itself
        // logs to the instance logger.
        var outputDirectory = DesktopDataDirectoryResolver.ResolveDataDirectory(logger);
        return BuildInto(outputDirectory);
    }

    /// <summary>
    /// Test seam: builds the <c>.mcpb</c> bundle into <paramref name="outputDirectory"/>
    /// (the directory is assumed to exist). Returns the bundle's absolute path.
    /// </summary>
    internal string BuildInto(string outputDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);

        // The CLI is resolved first so a missing binary throws before any existing bundle is
        // deleted.
        var cliPath = ResolveMcpCliPath();
        var version = ResolveBundleVersion();
        var manifestJson = BuildManifestJson(version, cliPath, _metadata);
        var bundlePath = Path.Combine(outputDirectory, BundleFileName);

        WriteBundle(bundlePath, manifestJson);

        _logger.Information(
            "[ClaudeDesktopExtensionBuilder.BuildInto] Wrote Claude Desktop extension {BundlePath} (version {Version}) targeting {CliPath}",
            bundlePath,
            version,
            cliPath);

        return bundlePath;
    }

    /// <summary>
    /// Stringified version sourced from the running app via the standard
    /// <see cref="ApplicationVersionExtensions.CurrentVersion"/> helper, formatted as
    /// major.minor.build.
    /// </summary>
    internal static string ResolveBundleVersion()
    {
        var runningVersion = ApplicationVersionExtensions.CurrentVersion;

        // Pack the odometer (Build) and hotfix (Revision) into one build token, then format
        // major.minor.build.
        var build = (runningVersion.Build * 10000) + runningVersion.Revision;

        // Invariant culture keeps the digits and separators fixed whatever the machine locale is.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{runningVersion.Major}.{runningVersion.Minor}.{build}");
    }

    /// <summary>
    /// Builds the manifest.json document with the resolved <paramref name="cliPath"/> baked
    /// into <c>server.entry_point</c> and <c>server.mcp_config.command</c>.
    /// </summary>
    internal static string BuildManifestJson(string version, string cliPath, IMcpManifestMetadataProvider? metadata = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        ArgumentException.ThrowIfNullOrWhiteSpace(cliPath);

        var manifest = ReadManifestTemplate();

        manifest["version"] = version;

        // The template must contain a server object with an mcp_config object, otherwise these
        // null-forgiving accesses throw.
        var server = manifest["server"]!.AsObject();

        server["entry_point"] = cliPath;

        server["mcp_config"]!.AsObject()["command"] = cliPath;

        ApplyToolsAndPrompts(manifest, metadata);

        return manifest.ToJsonString();
    }

    /// <summary>
    /// Surfaces the capability manifest in Claude's connector UI. Where render metadata is
    /// available the top-level <c>tools</c>/<c>prompts</c> arrays are baked in; otherwise the
    /// keys are dropped and the generated flags are set.
    /// </summary>
    private static void ApplyToolsAndPrompts(JsonObject manifest, IMcpManifestMetadataProvider? metadata)
    {
        if (metadata is null)
        {
            manifest.Remove("tools");
            manifest.Remove("prompts");
            // The generated flags are set in both branches so the template's own values never
            // survive.
            manifest["tools_generated"] = true;
            manifest["prompts_generated"] = true;
            return;
        }

        manifest["tools"] = BuildToolsArray(metadata.GetTools());
        manifest["prompts"] = BuildPromptsArray(metadata.GetPrompts());
        manifest["tools_generated"] = false;
        manifest["prompts_generated"] = false;
    }

    private static JsonArray BuildToolsArray(IReadOnlyList<McpToolDescriptor> tools)
    {
        var array = new JsonArray();

        foreach (var tool in tools)
        {
            array.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
            });
        }

        return array;
    }

    private static JsonArray BuildPromptsArray(IReadOnlyList<McpPromptDescriptor> prompts)
    {
        var array = new JsonArray();

        foreach (var prompt in prompts)
        {
            var arguments = new JsonArray();
            foreach (var argument in prompt.Arguments)
            {
                // Arguments are written as a plain array of argument-name strings, not as objects.
                arguments.Add(argument);
            }

            array.Add(new JsonObject
            {
                ["name"] = prompt.Name,
                ["description"] = prompt.Description,
                ["arguments"] = arguments,
                ["text"] = $"Run the {prompt.Name} prompt. See the prompt's description for what it produces.",
            });
        }

        return array;
    }

    private static JsonObject ReadManifestTemplate()
    {
        using var stream = typeof(ClaudeDesktopExtensionBuilder).Assembly
            .GetManifestResourceStream(ManifestResourceName)
            ?? throw new InvalidOperationException($"Embedded MCP manifest template '{ManifestResourceName}' was not found.");

        using var reader = new StreamReader(stream, Encoding.UTF8);
        var jsonText = reader.ReadToEnd();
        // A template whose root is not an object throws from AsObject, not from the null check
        // below; that check only catches a literal JSON null.
        var rootNode = JsonNode.Parse(jsonText)?.AsObject();

        if (rootNode is null)
        {
            throw new InvalidOperationException($"Embedded MCP manifest template '{ManifestResourceName}' is not a JSON object.");
        }

        return rootNode;
    }

    private static byte[] ReadIconBytes()
    {
        using var stream = typeof(ClaudeDesktopExtensionBuilder).Assembly
            .GetManifestResourceStream(IconResourceName)
            ?? throw new InvalidOperationException($"Embedded MCP icon '{IconResourceName}' was not found.");

        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static void WriteBundle(string bundlePath, string manifestJson)
    {
        // The old bundle is deleted so that CreateNew can succeed; if another process recreates
        // the file in between, CreateNew throws rather than overwriting it.
        if (File.Exists(bundlePath))
        {
            File.Delete(bundlePath);
        }

        using var bundleStream = new FileStream(bundlePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(bundleStream, ZipArchiveMode.Create, leaveOpen: false);

        // The manifest is written before the icon, and the icon resource is read only after the
        // manifest entry already exists. A missing icon therefore throws and leaves a partial
        // bundle on disk.
        WriteEntry(archive, ManifestEntryName, Encoding.UTF8.GetBytes(manifestJson));
        WriteEntry(archive, IconEntryName, ReadIconBytes());
    }

    private static void WriteEntry(ZipArchive archive, string entryName, byte[] bytes)
    {
        using var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
        entry.Write(bytes, 0, bytes.Length);
    }
}
