/*
 * Exposes the website auditor's HTTP API as a Nancy module: the constructor maps each route path
 * to a handler, and most handlers read values from the request's query string, form or bound
 * model, then answer with JSON. Reads and lookups go through the shared main database session as
 * query objects. Import and cancel-import go through the ExporterTaskManager singleton, which runs
 * the import delegate and carries its progress and errors. Usage events are recorded through the
 * application object.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Routing;
using Pluralize.NET;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Audit.Checkup;
using Dalrotix.Core.Constructs;
using Dalrotix.Core.Data;
using Dalrotix.Core.Data.Projects;
using Dalrotix.Core.Data.Tables;
using Dalrotix.Core.Exceptions;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Models;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Security.Models;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.Web;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Jobs.Cancel;
using Dalrotix.Core.WebsiteAuditor.Jobs.Pause;
using Dalrotix.Core.WebsiteAuditor.Jobs.Resume;
using Dalrotix.Core.WebsiteAuditor.Jobs.ReViewableAudit;
using Dalrotix.Core.WebsiteAuditor.Jobs.Run;
using Dalrotix.Core.WebsiteAuditor.Jobs.Stop;
using Dalrotix.Core.WebsiteAuditor.Jobs.StopProcess;
using Dalrotix.Core.WebsiteAuditor.Models;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Queries;
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal partial class WebsiteAuditorModule : BaseModule
    {
        /// <summary>
        /// The "WebsiteAuditor" string goes to the base constructor along with the session and
        /// logger; the application and license client are kept in fields for the handlers.
        /// </summary>
        public WebsiteAuditorModule(MainDatabaseSession mainDatabaseSession, Application application, ILogger logger, ILicenseClient licenseClient) 
            : base(mainDatabaseSession, logger, "WebsiteAuditor")
        {
            _application = application;
            _licenseClient = licenseClient;

            // The job manager comes from the application, so every module instance shares it,
            // while a new WebsiteAuditManager is built for each module instance over the same
            // session and logger.
            _jobManager = Application.WebsiteAuditorManager;
            _websiteAuditManager = new WebsiteAuditManager(Application, mainDatabaseSession, logger);

            // None of these paths declare route parameters, so the dynamic argument o carries
            // nothing useful and each handler reads Request.Query, Request.Form or a bound model
            // instead. Several state-changing actions, such as deletes and pause or stop, are
            // registered as GET.
            Get["/GetWebsiteAuditsForCompare"] = o => GetWebsiteAuditsForCompare(o);
            Get["/HasEnoughRemainingSpace"] = o => HasEnoughRemainingSpace(o);

            Get["/GetSyncedWebsiteAudit"] = o => GetSyncedWebsiteAudit(o);
            Get["/GetRecentWebsiteAuditCrawl"] = o => GetRecentWebsiteAuditCrawl(o);
            Get["/GetWebsiteAudit"] = o => GetWebsiteAudit(o);
            Get["/GetWebsiteAudits"] = o => GetWebsiteAudits(o);
            Get["/GetWebsiteAuditByUrl"] = o => GetWebsiteAuditByUrl(o);
            Get["/GetEmptyWebsiteAudit"] = o => GetEmptyWebsiteAudit(o);

            Get["/GetRunningWebsiteAuditCrawl"] = o => GetRunningWebsiteAuditCrawl(o);

            Get["/GetWebsiteAuditCount"] = o => GetWebsiteAuditCount(o);

            Get["/GetWebsiteAuditCrawl"] = o => GetWebsiteAuditCrawl(o);
            Get["/GetWebsiteAuditCrawlAndSyncState"] = o => GetWebsiteAuditCrawlAndSyncState(o);
            Get["/GetWebsiteAuditCrawls"] = o => GetWebsiteAuditCrawls(o);
            Get["/GetWebsiteAuditCrawlsCount"] = o => GetWebsiteAuditCrawlsCount(o);

            Get["/GetAllWebsiteAuditCrawls"] = o => GetAllWebsiteAuditCrawls(o);
            Get["/GetAllWebsiteAuditCrawlsCount"] = o => GetAllWebsiteAuditCrawlsCount(o);

            Get["/DeleteWebsiteAudit"] = o => DeleteWebsiteAudit(o);
            Get["/DeleteWebsiteAuditCrawl"] = o => DeleteWebsiteAuditCrawl(o);
            Get["/DeleteScheduledWebsiteAudit"] = o => DeleteScheduledWebsiteAudit(o);

            Get["/GetImportedWebsiteAudits"] = o => GetImportedWebsiteAudits(o);
            Get["/GetImportedWebsiteAuditCount"] = o => GetImportedWebsiteAuditCount(o);

            Get["/GetPausedWebsiteAuditCrawls"] = o => GetPausedWebsiteAuditCrawls(o);
            Get["/GetPausedWebsiteAuditCrawlsCount"] = o => GetPausedWebsiteAuditCrawlsCount(o);

            Get["/GetQueuedWebsiteAuditCrawls"] = o => GetQueuedWebsiteAuditCrawls(o);
            Get["/GetQueuedWebsiteAuditCrawlsCount"] = o => GetQueuedWebsiteAuditCrawlCount(o);

            Get["/GetInterruptedWebsiteAuditCrawlCount"] = o => GetInterruptedWebsiteAuditCrawlCount(o);
            Get["/GetInterruptedWebsiteAuditCrawls"] = o => GetInterruptedWebsiteAuditCrawls(o);
            Get["/RefreshCachedWebsiteAuditCrawl"] = o => RefreshCachedWebsiteAuditCrawl(o);

            Get["/GetScheduledAudits"] = o => GetScheduledAudits(o);
            Get["/GetScheduledAuditsCount"] = o => GetScheduledAuditsCount(o);

            Get["/Pause"] = o => Pause(o);
            Get["/Resume"] = o => Resume(o);
            Get["/Cancel"] = o => Cancel(o);
            Get["/Stop"] = o => Stop(o);
            Get["/StopProcess"] = o => StopProcess(o);
            Get["/Finish"] = o => Finish(o);


            // The true flag registers an asynchronous route; the lambda gets the route parameters
            // and a cancellation token, and only the token is passed on to GetCrawlLog.
            Get["/GetCrawlLog", true] = ((o, ct) => GetCrawlLog(ct));
            Get["/ProjectSearch"] = o => ProjectSearch(o);
            Get["/ReAuditFailedUrls"] = o => ReAuditFailedUrls(o);
            Get["/ReFinishAudit"] = o => ReFinishAudit(o);
            Get["/AuditIsOldVersion"] = o => AuditIsOldVersion(o);
            Get["/DeleteWebsiteAuditCookies"] = o => DeleteWebsiteAuditCookies(o);
            Get["/HasWebsiteAuditCookies"] = o => HasWebsiteAuditCookies(o);
            Get["/CreateProjectFromImportedAudit"] = o => CreateProjectFromImportedAudit(o);

            // POST handlers take their input from the request body, either as form fields or
            // through model binding.
            Post["/UpdateWebsiteAudit"] = o => UpdateWebsiteAudit(o);
            Post["/UpdateWebsiteAuditSettings"] = o => UpdateWebsiteAuditSettings(o);
            Post["/UpdateWebsiteAuditCrawlSettings"] = o => UpdateWebsiteAuditCrawlSettings(o);
            Post["/UpdateWebsiteAuditCrawlPrintSettings"] = o => UpdateWebsiteAuditCrawlPrintSettings(o);

            Post["/Start"] = o => Start(o);
            Post["/CreateWebsiteAudit"] = o => CreateWebsiteAudit(o);
            Post["/CheckUrlStatus"] = o => CheckUrlStatus(o);
            Post["/PreAudit"] = o => PreAudit(o);
            Post["/RobotTxtContents"] = o => RobotTxtContents(o);

            Post["/Import"] = o => Import(o);
            Post["/CancelImport"] = o => CancelImport(o);

            Post["/Export"] = o => Export(o);
            // CancelExport is a GET even though Export itself is a POST.
            Get["/CancelExport"] = o => CancelExport(o);

            Post["/CompareCrawls"] = o => CompareCrawls(o);

            Post["/IsUrlValid"] = o => IsUrlValid(o);
            Post["/IsDuplicateWebsiteAuditName"] = o => IsDuplicateWebsiteAuditName(o);

            Post["/TrackEvent"] = o => TrackEvent(o);

            Get["/ExportAll"] = o => ExportAll(o);
            Get["/ExportAllHints"] = o => ExportAllHints(o);
            Get["/EnableOrDisableFormsAuthentication"] = o => EnableOrDisableFormsAuthentication(o);
            Post["/CheckHostResolution"] = o => CheckHostResolution(o);
            Post["/UpdateWebsiteAuditNameAndDescription"] = o => UpdateWebsiteAuditNameAndDescription(o);
            Post["/IsDuplicateWebsiteAuditNameWithId"] = o => IsDuplicateWebsiteAuditNameWithId(o);
            Post["/SaveFormsAuthenticationCookies"] = o => SaveFormsAuthenticationCookies(o);
            Post["/UnarchiveProject"] = o => UnarchiveProject(o);
            Post["/ArchiveProject"] = o => ArchiveProject(o);
            Post["/TestContentExtraction"] = o => TestContentExtraction(o);
        }

        /// <summary>
        /// Records a client-side event from the "event" form field; any exception, including a
        /// missing or bad field, is swallowed, so the reply is always true.
        /// </summary>
        private Response TrackEvent(dynamic o)
        {
            try
            {
                string json = Request.Form["event"];
                _application.AddUserEvent(json);
            }
            catch
            {
            }
            
            return Response.AsJson(true);
        }

        /// <summary>
        /// Searches audits by the "query" string and projects each match into a small object
        /// holding the id, latest crawl id, imported flag and a display name.
        /// </summary>
        private Response ProjectSearch(dynamic o)
        {
            string search = Request.Query["query"];
            var audits = MainDatabaseSession.Query<IEnumerable<WebsiteAudit>>(new WebsiteAuditSearchQuery(search));


            var list = new List<object>();

            foreach (var audit in audits)
            {
                var name =  audit.Imported ? $"Imported Audit - {audit.Url}" : $"{audit.Name} - {audit.Url}";
                list.Add( new { Id = audit.Id,Crawl = audit.LatestWebsiteAuditCrawlId, Imported = audit.Imported,Name = name});
            }

            // The search is logged as a usage event once, after the results are built, whatever
            // the number of matches.
            Application.AddUserEvent("Project Search");

            return Response.AsJson(new { Audits = list });
        }

        /// <summary>
        /// Reports the free-space information for the drive holding the application data directory,
        /// serialized exactly as Drive.RemainingSpace returns it.
        /// </summary>
        private Response HasEnoughRemainingSpace(dynamic o)
        {
            var storageInformation = Dalrotix.Core.IO.Drive.RemainingSpace(_application.ApplicationDataDirectory);
            return Response.AsJson(storageInformation);
        }

        /// <summary>
        /// Runs cheap string checks first and calls Uri.TryCreate only when they all pass, so any
        /// early failure answers false at once.
        /// </summary>
        private Response IsUrlValid(dynamic o)
        {
            var url = Request.Form["url"];

            string newUrl = url.ToString();

            if (newUrl.IsNullOrEmpty()) return Response.AsJson(false);
            if (!(newUrl.StartsWith("http") || newUrl.StartsWith("https"))) return Response.AsJson(false);
            if (newUrl.IndexOf("://", StringComparison.OrdinalIgnoreCase) == -1) return Response.AsJson(false);
            if (newUrl.IndexOf(".", StringComparison.OrdinalIgnoreCase) == -1) return Response.AsJson(false);

            var isValidUri = Uri.TryCreate(newUrl, UriKind.Absolute, out _);
            return Response.AsJson(isValidUri);
        }

        /// <summary>
        /// Replies with the long returned by the duplicate-name query on success, and with false on
        /// any exception, so the client can receive either a number or a boolean.
        /// </summary>
        private Response IsDuplicateWebsiteAuditName(dynamic o)
        {
            try
            {
                var name = Request.Form["name"];
                long auditId = MainDatabaseSession.Query<long>(new IsDuplicatWebsiteAuditNameQuery(name));
                return Response.AsJson(auditId);
            }
            catch
            {
                return Response.AsJson(false);
            }
        }

        private Response IsDuplicateWebsiteAuditNameWithId(dynamic o)
        {
            try
            {
                var name = Request.Form["name"].ToString();
                // A missing or non-numeric "id" makes this cast throw, which falls through to the
                // false reply below.
                var id = (long)Request.Form["id"];
                long auditId = MainDatabaseSession.Query<long>(new IsDuplicatWebsiteAuditNameWithIdQuery(id, name));
                return Response.AsJson(auditId);
            }
            catch
            {
                return Response.AsJson(false);
            }
        }

        /// <summary>
        /// Calls Cancel on the shared task manager; failures are ignored and true is always
        /// returned, even if nothing was running.
        /// </summary>
        private Response CancelImport(dynamic o)
        {
            try
            {
                ExporterTaskManager.Instance.Cancel();
            }
            catch
            {
            }
            return Response.AsJson(true);
        }

        /// <summary>
        /// Binds the request to an ImportRequest and hands DoImport a delegate that receives a task
        /// handle t; whatever DoImport returns is serialized as the reply.
        /// </summary>
        private Response Import(dynamic o)
        {
            var importRequest = this.Bind<ImportRequest>();
            var task = ExporterTaskManager.Instance.DoImport((t) =>
            {
                // A fresh importer is created each time the delegate runs and stored in the field,
                // replacing any earlier one.
                _websiteAuditImporter = new WebsiteAuditImporter(MainDatabaseSession, Application);
                // The Finished handler is empty, so completion reaches the task only through the
                // value returned by Import below.
                _websiteAuditImporter.Finished += (crawl) =>
                {
                };
                _websiteAuditImporter.Update += (progress) =>
                {
                    // Importer progress is passed straight to the task handle, which is how the
                    // task manager sees the import advance.
                    t.ReportProgress(progress);
                };

                _websiteAuditImporter.Errored += (message) =>
                {
                    // Error messages are forwarded to the task through ReportError rather than
                    // thrown, so the HTTP reply does not reflect them.
                    t.ReportError(message);
                };

                return (_websiteAuditImporter.Import(importRequest.File));
            });
            return Response.AsJson(task);

        }
        /// <summary>
        /// Read-only and taken from the application in the constructor, so all module instances
        /// drive the same job manager.
        /// </summary>
        private readonly WebsiteAuditorManager _jobManager;
        private WebsiteAuditManager _websiteAuditManager;
        /// <summary>
        /// Assigned inside the import delegate, so it refers to the importer from the most recent
        /// import run by this module instance.
        /// </summary>
        private WebsiteAuditImporter _websiteAuditImporter;
        private WebsiteAuditExporter _websiteAuditExporter;
        private ExportAll _exportAll;
        private ExportAllHints _exportAllHints;
        private readonly Application _application;
        private readonly ILicenseClient _licenseClient;
    }
}
