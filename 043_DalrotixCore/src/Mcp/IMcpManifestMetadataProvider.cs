using System.Collections.Generic;

namespace Dalrotix.Core.Mcp;

/// <summary>
/// Source of the render-metadata shapes that build the .mcpb manifest's top-level
/// <c>tools</c>/<c>prompts</c> arrays.
/// </summary>
public interface IMcpManifestMetadataProvider
{
    /// <summary>Every exposed tool.</summary>
    IReadOnlyList<McpToolDescriptor> GetTools();

    /// <summary>Every exposed prompt.</summary>
    IReadOnlyList<McpPromptDescriptor> GetPrompts();
}
