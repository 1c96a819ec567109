/*
 * Marks a website audit crawl for retrieval from archive storage. The crawl is loaded by the id in
 * the query string, and its archive state is set to Download. It is then serialized and saved
 * through an update command on the main database session. The action returns true once that
 * command has run.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.WebsiteAuditor.Abstractions;

namespace Dalrotix.Core.Api.Internal
{
    public sealed class ArchiveController : BaseController
    {
        [HttpGet]
        public IActionResult DownloadWebsiteAuditCrawlArchive()
        {
            var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId").ToLong();
            WebsiteAuditCrawl websiteAuditCrawl = GetWebsiteAuditCrawlById(websiteAuditCrawlId);

            // The user action is logged with the crawl id and Url before the archive state
            // changes.
            Logger.ForContext<ArchiveController>()
                  .ForContext("WebsiteAuditCrawlId", websiteAuditCrawlId)
                  .ForContext("Url", websiteAuditCrawl.Url)
                  .Information("User Action: Un-archive Audit");

            websiteAuditCrawl.ArchiveState = Dalrotix.WebsiteAuditor.Abstractions.Archiving.AwsArchiveState.Download;
            websiteAuditCrawl.Serialize();
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));

            return Ok(true);
        }
    }
}
