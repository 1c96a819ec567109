/*
 * Handles requests that start a website audit or stop, interrupt or finish an audit crawl. Stop,
 * StopProcess and Finish each record a user event, read websiteAuditCrawlId from the query string,
 * reject a missing or zero id with 400, and pass the id to the job manager. Start builds the audit
 * from the request, creates it, and returns the creation result mapped to a JSON StartResponse.
 */
using AutoMapper;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.DataAccess;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
	internal partial class WebsiteAuditorModule : BaseModule
	{
		Response Stop(object o)
		{
			Application.AddUserEvent("Stop Audit");
			dynamic websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];

			// A missing or zero id returns 400 before any status change or job call, though the
			// user event above is already recorded.
			if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0) return new Response { StatusCode = HttpStatusCode.BadRequest };

			// Only Stop marks the audit Cancelled; StopProcess and Finish leave status unchanged
			// here.
			UpdateWebsiteAuditStatus(WebsiteAuditorStatus.Cancelled, (int)websiteAuditCrawlId);
			_jobManager.StopAudit(websiteAuditCrawlId);
			return new Response { StatusCode = HttpStatusCode.OK };
		}

		Response StopProcess(object o)
		{
			Application.AddUserEvent("Stop Audit Process");
			dynamic websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];

			if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0) return new Response { StatusCode = HttpStatusCode.BadRequest };

			_jobManager.StopCurrentAuditProcess(websiteAuditCrawlId);
			return new Response { StatusCode = HttpStatusCode.OK };
		}

		Response Finish(object o)
		{
			Application.AddUserEvent("Finish Audit");
			dynamic websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];

			if (websiteAuditCrawlId == null || websiteAuditCrawlId == 0) return new Response { StatusCode = HttpStatusCode.BadRequest };

			_jobManager.FinishAudit(websiteAuditCrawlId);
			return new Response { StatusCode = HttpStatusCode.OK };
		}

		Response Start(object o)
		{
			var websiteAudit = this.Bind<WebsiteAudit>();
			var websiteAuditCreationResult = _websiteAuditManager.Create(websiteAudit, false);
			// Configures the static AutoMapper each time Start runs.
			Mapper.Initialize(cfg => cfg.CreateMap<WebsiteAuditCreationResult, StartResponse>());

			var startResponse = new StartResponse();
			Mapper.Map(websiteAuditCreationResult, startResponse);

			return Response.AsJson(startResponse, HttpStatusCode.OK);
		}
	}
}
