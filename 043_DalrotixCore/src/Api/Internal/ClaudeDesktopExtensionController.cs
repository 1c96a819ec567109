/*
 * Answers a POST by building the Claude Desktop extension bundle and returning its path as JSON; a
 * missing MCP CLI becomes a logged warning and a success-false reply, while other exceptions
 * propagate.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Mcp;

namespace Dalrotix.Core.Api.Internal
{
    public class ClaudeDesktopExtensionController : BaseController
    {
        [HttpPost]
        public IActionResult Create()
        {
            try
            {
                // When no provider is registered this is null, and the builder then drops the
                // tools and prompts lists.
                var metadata = StaticServiceProvider.ServiceCollection.Provider
                    .GetService(typeof(IMcpManifestMetadataProvider)) as IMcpManifestMetadataProvider;

                var bundlePath = new ClaudeDesktopExtensionBuilder(Logger, metadata).Build(Logger);
                return Json(new { success = true, extensionPath = bundlePath });
            }
            catch (McpCliNotFoundException ex)
            {
                Logger.Warning("[ClaudeDesktopExtensionController.Create] Could not build the Claude Desktop extension: {Message}", ex.Message);
                return Json(new { success = false, error = ex.Message });
            }
        }
    }
}
