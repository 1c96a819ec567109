/*
 * Nancy request handlers pause, resume or cancel a website audit crawl named by the
 * websiteAuditCrawlId query value. Each handler logs a user event, rejects a bad id with 400, and
 * otherwise writes the new audit status and answers 200. Pause and cancel also pass the id to the
 * shared job manager.
 */
using Nancy;
using Dalrotix.Core.Nancy;
    
namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    partial class WebsiteAuditorModule : BaseModule
    {
        Response Pause(dynamic o)
        {
            // The event is logged before the id is checked, so rejected requests are logged too.
            Application.AddUserEvent("Pause Audit");

            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            // A missing id or an id of 0 returns 400 before any status write or job call.
            if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0)
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.BadRequest
                };
            }
            
            UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Paused, (int)websiteAuditCrawlId);
            _jobManager.PauseAudit(websiteAuditCrawlId);
            UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Paused, (int)websiteAuditCrawlId);
            
            return new Response
            {
                StatusCode = HttpStatusCode.OK
            };
        }

        Response Resume(dynamic o)
        {
            Application.AddUserEvent("Resume Audit");

            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0)
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.BadRequest
                };
            }
            
            // Resume only writes the Resumed status and makes no job manager call.
            UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Resumed, (int)websiteAuditCrawlId);

            return new Response
                   {
                       StatusCode = HttpStatusCode.OK
                   };
        }

        Response Cancel(dynamic o)
        {
            Application.AddUserEvent("Cancel Audit");
            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0)
            {
                return new Response
                {
                    StatusCode = HttpStatusCode.BadRequest
                };
            }
            
            // The stored status becomes Cancelled before the job manager is asked to cancel.
            UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Cancelled, (int)websiteAuditCrawlId);
            _jobManager.CancelAudit(websiteAuditCrawlId);
            
            return new Response
            {
                StatusCode = HttpStatusCode.OK
            };
        }
    }
}
