/*
 * Exposes POST endpoints that save, list, fetch and delete URL groups, choosing between a
 * crawl-specific process database session and the main database session. A positive
 * WebsiteAuditCrawlId sends the call to the process session, after
 * GetWebsiteAuditCrawlAndCreateDatabaseSession has been called for that crawl; otherwise the main
 * session is used. One save can write the same group to up to three targets in turn: audit,
 * project and global.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.UrlGroups;
using Dalrotix.Core.UrlGroups.Commands;
using Dalrotix.Core.UrlGroups.Models;
using Dalrotix.Core.UrlGroups.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.Api.Internal;

public class UrlGroupsController : BaseController
{

	[HttpPost]
	public IActionResult SaveUrlGroup([FromBody] SaveUrlGroupRequest request)
	{
		// Kept so each save target starts from the caller's Id rather than one an earlier insert
		// may have written into the shared object.
		var incomingId = request.UrlGroup.Id;
		if (request.SaveAudit && request.UrlGroup.WebsiteAuditCrawlId > 0)
		{
			var wac = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.UrlGroup.WebsiteAuditCrawlId);
			if (request.UrlGroup.Id > 0)
				ProcessDatabaseSession.ExecuteCommand(new UpdateUrlGroupCommand(request.UrlGroup));
			else
				ProcessDatabaseSession.ExecuteCommand(new InsertUrlGroupCommand(request.UrlGroup));
		}

		if (request.SaveProject && request.UrlGroup.WebsiteAuditCrawlId > 0)
		{
			var wac = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.UrlGroup.WebsiteAuditCrawlId);
			request.UrlGroup.WebsiteAuditId = wac.WebsiteAuditId;
			// Restores the incoming Id so that an Id produced by the process-session insert is not
			// used against the main database.
			request.UrlGroup.Id = incomingId;
			if (request.UrlGroup.Id > 0)
				MainDatabaseSession.ExecuteCommand(new UpdateUrlGroupCommand(request.UrlGroup));
			else
				MainDatabaseSession.ExecuteCommand(new InsertUrlGroupCommand(request.UrlGroup));
			// Carries the project row's Id forward, so the global save updates that row instead of
			// inserting a second one.
			incomingId = request.UrlGroup.Id;
		}

		// Without a global save, this returns the Id left by the last save that ran, or the
		// incoming Id if none ran.
		if (!request.SaveGlobal)
		{
			return Json(request.UrlGroup.Id);
		}

		// Global Session Save over above Project Save
		request.UrlGroup.Id = incomingId;
		// An Id of 0 or less inserts a new row; a positive Id updates the existing one.
		if (request.UrlGroup.Id > 0)
			MainDatabaseSession.ExecuteCommand(new UpdateUrlGroupCommand(request.UrlGroup));
		else
			MainDatabaseSession.ExecuteCommand(new InsertUrlGroupCommand(request.UrlGroup));
		return Json(request.UrlGroup.Id);
	}

	[HttpPost]
	public IActionResult FetchUrlGroups([FromBody] WebsiteAuditCrawlRequest request)
	{
		if (request.WebsiteAuditCrawlId > 0)
		{
			GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			return Json(ProcessDatabaseSession.Query(new FetchUrlGroupQuery()));
		}
		return Json(MainDatabaseSession.Query(new FetchUrlGroupQuery()));
	}

	[HttpPost]
	public IActionResult GetUrlGroup([FromBody] UrlGroupRequest request)
	{
		if (request.WebsiteAuditCrawlId > 0)
		{
			GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			return Json(ProcessDatabaseSession.Query(new GetUrlGroupQuery(request.Id)));
		}
		return Json(MainDatabaseSession.Query(new GetUrlGroupQuery(request.Id)));
	}
	

	[HttpPost]
	public IActionResult DeleteUrlGroup([FromBody] UrlGroupRequest request)
	{
		if (request.WebsiteAuditCrawlId > 0)
		{
			GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			ProcessDatabaseSession.ExecuteCommand(new DeleteUrlGroupCommand(request.Id));
			return Json(true);
		}
		MainDatabaseSession.ExecuteCommand(new DeleteUrlGroupCommand(request.Id));
		return Json(true);
	}

}
