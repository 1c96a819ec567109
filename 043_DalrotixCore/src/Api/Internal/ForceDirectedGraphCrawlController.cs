/*
 * Builds force-directed graph data for a website audit crawl in two shapes, crawl and directory.
 * Both load the crawl by its id and open a database session, then pass the crawl, the posted
 * settings and ProcessDatabaseSession to ForceDirectedGraphGenerator. The directory shape first
 * runs a StandardizeDepthCommand on that session.
 */
using System.Threading;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;

namespace Dalrotix.Core.Api.Internal
{
    public sealed class ForceDirectedGraphCrawlController : BaseController
    {
        [HttpPost]
        public IActionResult BuildCrawl([FromBody] ForceDirectedSettings settings)
        {
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(settings.WebsiteAuditCrawlId, false);

            var graph = ForceDirectedGraphGenerator.GenerateCrawlData(auditCrawl, settings, ProcessDatabaseSession);

            return Json(graph);
        }

        [HttpPost]
        public IActionResult BuildDirectory([FromBody] ForceDirectedSettings settings)
        {
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(settings.WebsiteAuditCrawlId, false);

            var command = new StandardizeDepthCommand(
                auditCrawl,
                Message,
                CancellationToken.None);

            // Runs before GenerateDirectoryData on the same session, so the generator reads the
            // crawl after the command has completed.
            ProcessDatabaseSession.ExecuteCommand(command);
            var graph = ForceDirectedGraphGenerator.GenerateDirectoryData(auditCrawl, settings, ProcessDatabaseSession);

            return Json(graph);
        }

        private void Message(string arg1, int arg2, int arg3, int arg4)
        {
        }
    }
}
