/*
 * Builds manifest descriptors for tools and prompts by reflecting over two fixed class lists and
 * keeping public static methods that carry the MCP server tool or prompt attribute. Each call
 * repeats the reflection and returns a new array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ModelContextProtocol.Server;
using Dalrotix.Core.Mcp;
using Dalrotix.MCP.Prompts;
using Dalrotix.MCP.Tools;

namespace Dalrotix.MCP.Manifest;

public sealed class McpManifestMetadataProvider : IMcpManifestMetadataProvider
{
    /// <summary>
    /// A tool class left out of this list never appears in the manifest, even if its methods carry
    /// the tool attribute.
    /// </summary>
    private static readonly Type[] ToolTypes =
    [
        typeof(ProjectsTools),
        typeof(AuditsTools),
        typeof(HintsTools),
        typeof(InsightsTools),
        typeof(UrlsTools),
        typeof(HistoryTools),
        typeof(LostAndFoundTools),
        typeof(ReportsTools),
    ];

    private static readonly Type[] PromptTypes =
    [
        typeof(DalrotixReportPrompts),
    ];

    /// <summary>
    /// The attribute's Name wins when set, otherwise the method name is used; a method without a
    /// Description attribute gets an empty description.
    /// </summary>
    public IReadOnlyList<McpToolDescriptor> GetTools() =>
        ToolTypes
            .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            .Select(method => (method, attr: method.GetCustomAttribute<McpServerToolAttribute>()))
            .Where(pair => pair.attr is not null)
            .Select(pair => new McpToolDescriptor(
                pair.attr!.Name ?? pair.method.Name,
                pair.method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty))
            .ToArray();

    /// <summary>
    /// Same scan as the tools, plus the method's parameter names in declaration order, using an
    /// empty string where reflection reports no name.
    /// </summary>
    public IReadOnlyList<McpPromptDescriptor> GetPrompts() =>
        PromptTypes
            .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public))
            .Select(method => (method, attr: method.GetCustomAttribute<McpServerPromptAttribute>()))
            .Where(pair => pair.attr is not null)
            .Select(pair => new McpPromptDescriptor(
                pair.attr!.Name ?? pair.method.Name,
                pair.method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                pair.method.GetParameters().Select(parameter => parameter.Name ?? string.Empty).ToArray()))
            .ToArray();
}
