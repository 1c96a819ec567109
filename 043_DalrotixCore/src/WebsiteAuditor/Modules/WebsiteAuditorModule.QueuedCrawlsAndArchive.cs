/*
 * Nancy route handlers that page through paused, queued and interrupted audit crawls, count the
 * interrupted ones, and move an audit's project into or out of an archive directory. Each list
 * handler reads page and pageSize from the query string, runs a fetch query on MainDatabaseSession
 * and returns the result as JSON. The archive handlers bind a WebsiteAuditMoveRequest, load the
 * audit and pass it to a ProjectArchive built from _application and the same session.
 */
using System;
using System.IO;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal partial class WebsiteAuditorModule : BaseModule
    {
        private readonly Application _application;
        private Response GetPausedWebsiteAuditCrawls(object o)
        {
            // A missing parameter becomes 0 through the null-coalescing fallback.
            int page = Request.Query["page"] ?? 0;
            int pageSize = Request.Query["pageSize"] ?? 0;

            // The query takes pageSize first and page second, the reverse of the order they are
            // read in.
            var auditProjects = MainDatabaseSession.Query(new FetchPausedWebsiteAuditCrawlsQuery(pageSize, page));

            return Response.AsJson(auditProjects);
        }

        private Response GetQueuedWebsiteAuditCrawls(object o)
        {
            int page = Request.Query["page"] ?? 0;
            int pageSize = Request.Query["pageSize"] ?? 0;

            var auditProjects = MainDatabaseSession.Query(new FetchQueuedWebsiteAuditCrawlsQuery(pageSize, page));

            return Response.AsJson(auditProjects);
        }

        private Response GetInterruptedWebsiteAuditCrawls(object o)
        {
            int page = Request.Query["page"] ?? 0;
            int pageSize = Request.Query["pageSize"] ?? 0;

            var auditProjects = MainDatabaseSession.Query(new FetchInterruptedWebsiteAuditCrawlsQuery(pageSize, page));

            return Response.AsJson(auditProjects);
        }

        private Response GetInterruptedWebsiteAuditCrawlCount(object o)
        {
            int page = Request.Query["page"] ?? 0;
            int pageSize = Request.Query["pageSize"] ?? 0;

            // The count query takes no paging arguments.
            var count = MainDatabaseSession.Query(new GetInterruptedWebsiteAuditCrawlCountQuery());

            return Response.AsJson(count);
        }

        private Response ArchiveProject(object o)
        {
            // The audit lookup comes before the try block, so only errors raised inside the try
            // are returned in the response.
            var request = this.Bind<WebsiteAuditMoveRequest>();

            var response = new ProjectMoverResponse();
            
            var website = MainDatabaseSession.Query(new GetWebsiteAuditQuery(request.WebsiteAuditId));
            
            try
            {
                var archiver = new ProjectArchive(_application, MainDatabaseSession);
                archiver.Archive(website, request.NewDirectory);
                // Success is set only when Archive returns; if it throws, Error holds the
                // exception message instead.
                response.Success = true;
            }
            catch (Exception e)
            {
                response.Error = e.Message;
            }

            return Response.AsJson(response);
        }

        private Response UnarchiveProject(object o)
        {
            var request = this.Bind<WebsiteAuditMoveRequest>();

            var response = new ProjectMoverResponse();

            try
            {
                // Here the lookup runs inside the try, so a failure to load the audit is also
                // returned as Error.
                var website = MainDatabaseSession.Query(new GetWebsiteAuditQuery(request.WebsiteAuditId));
                var archiver = new ProjectArchive(_application, MainDatabaseSession);
                archiver.Unarchive(website);

                response.Success = true;
            }
            catch (IOException e)
            {
                response.Error = e.Message;
            }
            catch (Exception e)
            {
                response.Error = e.Message;
            }

            return Response.AsJson(response);
        }
    }
}
