using System.Collections.Generic;

namespace Dalrotix.Core.Mcp;

/// <summary>
/// Render metadata for one MCP prompt: the manifest's top-level <c>prompts</c> entry, made of
/// the name, description and argument names.
/// </summary>
public sealed record McpPromptDescriptor(
    string Name,
    string Description,
    IReadOnlyList<string> Arguments);
