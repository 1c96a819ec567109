/*
 * Nancy route handlers for a website audit: they export a crawl's data, delete audits and crawls,
 * and save audit, crawl and schedule settings. Each export handler passes a callback to the
 * ExporterTaskManager singleton. The callback builds an exporter, stores it in a module field and
 * forwards its errors and progress to the task, and cancellation is checked each time progress is
 * reported. Delete handlers close a crawl's process-database connection before deleting its
 * record, then remove its data directory. Update handlers load the stored entity from
 * MainDatabaseSession, copy the request's values onto it and execute an update command.
 */
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Encryption;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Runner;
using Dalrotix.Core.Scheduling;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Exports;
using Dalrotix.Core.WebsiteAuditor.Jobs;
using Dalrotix.Core.WebsiteAuditor.Models;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Scheduling;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    partial class WebsiteAuditorModule : BaseModule
    {
        /// <summary>
        /// Asks the shared export task manager to cancel. Any exception from Cancel is discarded,
        /// so the client always receives JSON true, whether or not an export was running.
        /// </summary>
        private Response CancelExport(dynamic o)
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
        /// Binds the crawl id from the request body and loads that crawl before the task starts, so
        /// the export callback works on the crawl as loaded at request time.
        /// </summary>
        private Response Export(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(request.WebsiteAuditCrawlId));

            var task = ExporterTaskManager.Instance.DoAuditExport(t =>
            {
                // The exporter is kept in a module field rather than a local, so the instance
                // outlives the callback.
                _websiteAuditExporter = new WebsiteAuditExporter(this.Application, this.Logger, websiteAuditCrawl);
                // Errors raised by the exporter go straight to the task's error reporting.
                _websiteAuditExporter.Errored += t.ReportError;
                _websiteAuditExporter.Update += (progress) =>
                {
                    // Progress is reported before the cancellation check, so the last update still
                    // reaches the task when a cancel arrives.
                    t.ReportProgress(progress);

                    // Deal with cancellations
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        // The exception is thrown from inside the exporter's Update event, so it
                        // unwinds through the exporter's own code back to the task.
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                // Establish connection
                ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, new ToolType[1]).Dispose();

                // The process-database connection for this crawl is created or fetched and
                // disposed just above, before the export starts. Only this export does that step;
                // ExportAll and ExportAllHints go straight to Export.
                return _websiteAuditExporter.Export();
            });

            // Serializes whatever DoAuditExport returned.
            return Response.AsJson(task);
        }

        /// <summary>
        /// Same flow as Export, but through DoExport and an ExportAll instance stored in
        /// _exportAll.
        /// </summary>
        private Response ExportAll(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(request.WebsiteAuditCrawlId));

            var task = ExporterTaskManager.Instance.DoExport(t =>
            {
                _exportAll = new ExportAll(this.Application, this.Logger, websiteAuditCrawl);
                _exportAll.Errored += t.ReportError;
                _exportAll.Update += (progress) =>
                {
                    t.ReportProgress(progress);

                    // Deal with cancellations
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _exportAll.Export();
            });

            return Response.AsJson(task);
        }

        /// <summary>
        /// Same flow as ExportAll, using an ExportAllHints instance stored in _exportAllHints.
        /// </summary>
        private Response ExportAllHints(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(request.WebsiteAuditCrawlId));

            var task = ExporterTaskManager.Instance.DoExport(t =>
            {
                _exportAllHints = new ExportAllHints(this.Application, this.Logger, websiteAuditCrawl);
                _exportAllHints.Errored += t.ReportError;
                _exportAllHints.Update += (progress) =>
                {
                    t.ReportProgress(progress);

                    // Deal with cancellations
                    if (t.CancellationToken.IsCancellationRequested)
                    {
                        t.CancellationToken.ThrowIfCancellationRequested();
                    }
                };

                return _exportAllHints.Export();
            });

            return Response.AsJson(task);
        }

        private Response UpdateWebsiteAuditNameAndDescription(dynamic o)
        {
            Application.AddUserEvent("Update Audit Name and Description");
            var request = this.Bind<WebsiteAuditNameRequest>();

            // All three conditions must hold before anything is saved, but Description may be
            // empty. If the check fails, nothing is written and the response is still 200 OK.
            if (request.Id > 0 && request.Name.IsNotNullOrEmpty() && request.Url.IsNotNullOrEmpty())
            {
                var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(request.Id));

                // Update name/description
                websiteAudit.Name = request.Name;
                websiteAudit.Description = request.Description;
                websiteAudit.Url = request.Url;
                // The URL is written both to the audit and to its Settings, so the two copies
                // match after the update.
                websiteAudit.Settings.Url = request.Url;

                MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));
            }

            return new Response {StatusCode = HttpStatusCode.OK};
        }

        private async Task<Response> GetCrawlLog(dynamic o)
        {
            // When the query string has no websiteAuditCrawlId, the id falls back to 0 before the
            // cast to long.
            var websiteAuditCrawlId = (long)(Request.Query["websiteAuditCrawlId"] ?? 0);

            var audit = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));
            // Crawl statistics are stored as a JSON string on the crawl and are deserialized here.
            // Only their CrawledLog part goes back to the client.
            WebsiteAuditorProcessStatistics statistics = JsonConvert.DeserializeObject<WebsiteAuditorProcessStatistics>(audit.SerializedJobProcessStatistics);

            return Response.AsJson(statistics.CrawledLog);
        }

        private Response DeleteWebsiteAudit(dynamic o)
        {
            // A missing websiteAuditId falls back to 0.
            var websiteAuditId = (long)(Request.Query["websiteAuditId"] ?? 0);

            var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditId));
            websiteAudit.LatestStatus = WebsiteAuditorStatus.DeleteRequested;

            // Only the crawls returned by this query are closed and deleted below.
            var websiteAuditCrawls = MainDatabaseSession.Query(new FetchWebsiteAuditCrawlsQuery(websiteAuditId, 10000, 1));
            foreach (var websiteAuditCrawl in websiteAuditCrawls)
            {
                // Every crawl's connection is closed in a separate loop before any crawl record is
                // deleted.
                ProcessDatabaseSession.CloseConnection(websiteAuditCrawl);
            }      

            foreach (var websiteAuditCrawl in websiteAuditCrawls)
            {
                MainDatabaseSession.Execute(new DeleteWebsiteAuditCrawlCommand(websiteAuditCrawl.Id));
            }                   

            // The audit record is deleted only after all of its crawl records.
            MainDatabaseSession.Execute(new DeleteWebsiteAuditCommand(websiteAudit.Id));

            try
            {
                // The directory is deleted recursively only when the path is non-empty and exists.
                // Any exception during deletion is discarded and the handler still returns OK.
                if (websiteAudit.DataDirectoryPath.IsNotNullOrEmpty() && Directory.Exists(websiteAudit.DataDirectoryPath))
                {
                    Directory.Delete(websiteAudit.DataDirectoryPath, true);
                }
            }
            catch
            {
            }

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        private Response DeleteWebsiteAuditCrawl(dynamic o)
        {
            // The query value is cast straight to long, with no fallback for a missing value.
            var websiteAuditCrawlId = (long)Request.Query["websiteAuditCrawlId"];

            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));
            websiteAuditCrawl.Status = WebsiteAuditorStatus.DeleteRequested;
            // The connection is closed before the crawl record and its files are removed.
            ProcessDatabaseSession.CloseConnection(websiteAuditCrawl);

            MainDatabaseSession.Execute(new DeleteWebsiteAuditCrawlCommand(websiteAuditCrawl.Id));
            // Recomputes the parent audit's crawl count after the delete.
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlsCountCommand(websiteAuditCrawl.WebsiteAuditId));

            try
            {
                if (websiteAuditCrawl.DataDirectoryPath.IsNotNullOrEmpty() && Directory.Exists(websiteAuditCrawl.DataDirectoryPath))
                {
                    Directory.Delete(websiteAuditCrawl.DataDirectoryPath, true);
                }
            }
            catch
            {
            }

            var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
            // The size is measured after the crawl directory has been removed, so DataSize
            // reflects what remains in the audit's data directory.
            websiteAudit.DataSize = ProjectArchive.DirectorySize(websiteAudit.DataDirectoryPath);
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        private Response RefreshCachedWebsiteAuditCrawl(dynamic o)
        {
            var websiteAuditCrawlId = (long)Request.Query["websiteAuditCrawlId"];
            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

            // The crawl is loaded by the id from the query string and handed to
            // UpdateWebsiteAuditCrawlCache.
            UpdateWebsiteAuditCrawlCache(websiteAuditCrawl);

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        private Response UpdateWebsiteAuditCrawlPrintSettings(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlPrintSettingsRequest>();

            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(request.Id));
            // Only PrintSettings is replaced; every other crawl field keeps its stored value.
            websiteAuditCrawl.PrintSettings = request.PrintSettings;
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        private Response UpdateWebsiteAuditCrawlSettings(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlSettingsRequest>();

            var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(request.Id));
            // The same Settings object is written to the crawl and then to its parent audit, so
            // both end up with the request's settings.
            websiteAuditCrawl.Settings = request.Settings;
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl));

            var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
            websiteAudit.Settings = request.Settings;

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        private Response DeleteScheduledWebsiteAudit(dynamic o)
        {
            Application.AddUserEvent("Delete Scheduled WebsiteAudit");
            // A missing id falls back to 0.
            var websiteAuditId = (long)(Request.Query["websiteAuditId"] ?? 0);
            var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditId));

            // Update project
            websiteAudit.Scheduled = false;
            websiteAudit.ScheduledDateTime = null;
            websiteAudit.ScheduledLastCreated = null;
            // All four scheduling fields are reset but the audit record itself is kept.
            websiteAudit.ScheduledInterval = Interval.None;

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(websiteAudit));

            return new Response { StatusCode = HttpStatusCode.OK };
        }

        private Response UpdateWebsiteAudit(dynamic o)
        {
            Application.AddUserEvent("Update Audit Settings");
            // The whole audit is bound from the request body, so it replaces the stored record on
            // update rather than being merged with it.
            var model = this.Bind<WebsiteAudit>();

            // Adjust for Scheduling
            if (model.Scheduled)
            {
                Application.AddUserEvent("Scheduled an Audit");

                // With no date given, the schedule starts from today at midnight and
                // SetNextRunDateTime works out the next run from there. A date already in the past
                // also goes through SetNextRunDateTime.
                if (model.ScheduledDateTime == null)
                {
                    model.ScheduledDateTime = DateTime.Today;
                    model.SetNextRunDateTime();
                }
                else if (model.ScheduledDateTime.Value < DateTime.Now)
                {
                    model.SetNextRunDateTime();
                }

                if (model.Id > 0)
                {
                    // Get existing to compare
                    var website = MainDatabaseSession.Query(new GetWebsiteAuditQuery(model.Id));

                    // When the stored schedule date differs from the new one, for example a move
                    // from the 1st to the 5th, ScheduledLastCreated is cleared so the new schedule
                    // is not tied to the previous run.
                    if (!(website.ScheduledDateTime == model.ScheduledDateTime))
                    {
                        model.ScheduledLastCreated = null;
                    }
                }
            }
            else
            {
                // Clear out any scheduling stuff
                model.ScheduledDateTime = null;
                // Unscheduling clears the date, the last-created marker and the interval together.
                model.ScheduledLastCreated = null;
                model.ScheduledInterval = Interval.None;
            }

            // A positive Id updates the existing audit; zero or less inserts a new one.
            if (model.Id > 0)
            {
                MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(model));
            }
            else
            {
                MainDatabaseSession.Execute(new InsertWebsiteAuditCommand(model));
            }

            // Returns the model including any scheduling values adjusted above.
            return Response.AsJson(model);
        }

        private Response CreateWebsiteAudit(dynamic o)
        {
            Application.AddUserEvent("Create Audit Settings");
            var model = this.Bind<WebsiteAudit>();

            // Creation is handled by _websiteAuditManager, and only the WebsiteAudit part of its
            // result is returned.
            var result = _websiteAuditManager.CreateWebsiteAudit(model);

            return Response.AsJson(result.WebsiteAudit);
        }

        private Response UpdateWebsiteAuditSettings(dynamic o)
        {
            Application.AddUserEvent("Update Audit Settings");
            // The bound model is written as the whole audit before the latest crawl is looked at.
            var model = this.Bind<WebsiteAudit>();

            // Update WebsiteAudit
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCommand(model));

            // Update WebsiteAudit Crawl
            var lastWebsiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(model.LatestWebsiteAuditCrawlId));
            // A null result means there is no crawl to update, and the audit update above still
            // stands.
            if (lastWebsiteAuditCrawl != null)
            {
                // Settings are copied to the latest crawl only for the listed statuses, which
                // cover crawls that are being created, waiting, paused, stopped or interrupted.
                // Any status not listed leaves the crawl's settings unchanged.
                switch (lastWebsiteAuditCrawl.Status)
                {
                    case WebsiteAuditorStatus.Creating:            // Crawl is being created
                    case WebsiteAuditorStatus.Scheduled:           // Crawl is scheduled to run 
                    case WebsiteAuditorStatus.Queued:              // Crawl is queued to run
                    case WebsiteAuditorStatus.PauseRequested:
                    case WebsiteAuditorStatus.Paused:              // Crawl has been paused
                    case WebsiteAuditorStatus.StopRequested:
                    case WebsiteAuditorStatus.Stopped:             // Crawl has been stopped
                    case WebsiteAuditorStatus.Interrupted:         // Crawl has been interrupted and requires restart
                    case WebsiteAuditorStatus.ConnectionInterrupted:
                        lastWebsiteAuditCrawl.Settings = model.Settings;
                        MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(lastWebsiteAuditCrawl));
                        break;
                }
            }

            return new Response { StatusCode = HttpStatusCode.OK };
        }
   
    }
}
