namespace Dalrotix.Core.Mcp;

/// <summary>
/// Render metadata for one MCP tool: just the name + description that the manifest's top-level
/// <c>tools</c> array uses.
/// </summary>
public sealed record McpToolDescriptor(string Name, string Description);
