/*
 * Serves two hint routes: a GET that returns the text held in HintsClient.Json, and a POST that
 * binds a HintRequest, resolves its crawl and hands a section-hints Excel export to
 * ExporterTaskManager, replying with the resulting ExporterTask as JSON.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Hints.Models;
using Dalrotix.Core.Hints.Models.Requests;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Hints.Modules
{
    internal class WebsiteAuditHintsModule : BaseModule
    {
        public WebsiteAuditHintsModule(MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditReportHints")
        {
            this.Get["/Json"] = Json;

            this.Post["/HintSectionExport"] = HintSectionExport;
        }

        private Response Json(object o)
        {
            return this.Response.AsText(HintsClient.Json);
        }

        private Response HintSectionExport(object o)
        {
            var request = this.Bind<HintRequest>();
            // The crawl is resolved before the export is queued, and the lambda below captures it
            // along with this.ProcessDatabaseSession.
            var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            ExporterTask response = ExporterTaskManager.Instance.DoExport(t =>
            {
                var exporter = new SectionHintsExporter(this.Logger, request.Name, websiteAuditCrawl, this.ProcessDatabaseSession);
                // Progress is forwarded first and cancellation checked next, so a cancelled task
                // aborts the export at its next progress report by throwing out of this handler.
                exporter.Update += progress => {
                    t.ReportProgress(progress);
                    t.CancellationToken.ThrowIfCancellationRequested();
                };

                string fileName = Dalrotix.Core.Exporting.ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "section_hints");
                exporter.Export(fileName);
                return fileName;
            });

            return this.Response.AsJson(response);
        }
    }
}
