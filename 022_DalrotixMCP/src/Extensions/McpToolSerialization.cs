using System.Text.Json;
using System.Text.Json.Serialization;

using ModelContextProtocol;

namespace Dalrotix.MCP.Extensions;

/// <summary>
/// Serialization settings for Dalrotix MCP tool payloads.
/// </summary>
public static class McpToolSerialization
{
    /// <summary>
    /// Gets immutable JSON options for MCP tool payloads and structured content.
    /// </summary>
    /// <remarks>
    /// Null properties are serialised explicitly rather than omitted.
    /// </remarks>
    public static JsonSerializerOptions ToolOptions { get; } = CreateToolOptions();

    private static JsonSerializerOptions CreateToolOptions()
    {
        // This copies the SDK defaults, including its type-info resolver, and changes only the
        // ignore condition. Edits to McpJsonUtilities.DefaultOptions made afterwards are not
        // picked up.
        JsonSerializerOptions options = new(McpJsonUtilities.DefaultOptions)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };

        // The options are frozen so the shared static instance cannot be mutated by any consumer.
        // Any later setter throws InvalidOperationException.
        options.MakeReadOnly();
        return options;
    }
}
