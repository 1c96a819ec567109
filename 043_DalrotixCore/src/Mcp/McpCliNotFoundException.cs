using System;

namespace Dalrotix.Core.Mcp
{
    /// <summary>
    /// Thrown when the bundled <c>Dalrotix.MCP.Cli</c> apphost cannot be located beside the
    /// running Dalrotix desktop.
    /// </summary>
    public sealed class McpCliNotFoundException : Exception
    {
        public McpCliNotFoundException()
        {
        }

        /// <summary>
        /// Carries the probed path so callers can report where the CLI was expected; the other
        /// constructors leave ExpectedPath null.
        /// </summary>
        public McpCliNotFoundException(string expectedPath)
            : base($"The bundled Dalrotix MCP CLI was not found at {expectedPath}. Reinstall Dalrotix and try again.")
        {
            ExpectedPath = expectedPath;
        }

        public McpCliNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public string? ExpectedPath { get; }
    }
}
