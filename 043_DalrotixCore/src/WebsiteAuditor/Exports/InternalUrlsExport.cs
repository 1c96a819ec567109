/*
 * Builds an Excel export of a crawl's internal URLs, or sends an existing file when one is already
 * at the computed path. Generate derives the path and checks for a file there. If it finds one it
 * sends it; if there is none, or the check throws, it calls Export. Export fills the workbook
 * through AddUrlsByScope while sending progress, then saves it. ExportOld builds the same kind of
 * workbook in fixed steps and also adds hint URL sheets.
 */
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    public class InternalUrlsExport : HintsExporter
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        /// <summary>
        /// Crawl id kept so every log entry can name the crawl.
        /// </summary>
        private readonly long _websiteAuditCrawlId;

        public InternalUrlsExport(
            Serilog.ILogger logger,
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
            _websiteAuditCrawl  = websiteAuditCrawl;
            _websiteAuditCrawlId = websiteAuditCrawl.Id;
        }

        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // The same path serves both the existence check and the later save, so a later call
            // for this crawl finds the saved file.
            var fileSavePath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "internal");

            try
            {
                if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(fileSavePath))
                {
                    return SendFile(fileSavePath);
                }
            }
            catch (Exception ex)
            {
                // A failed check is only logged, so generation still goes ahead.
                Logger.Error(ex, "Failed to check for an existing Internal URLs export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            }

            return Export(fileSavePath);
        }

        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                // Progress runs on a 1–100 scale: AddUrlsByScope reports through
                // UpdateAndSendMessage in between, and 99 and 100 mark saving and completion.
                SendMessage("Building Internal URLs Export", 1, 100);

                try
                {
                    AddUrlsByScope(ProcessDatabaseSession, _websiteAuditCrawl, "Internal URLs", ReportQueryType.Internal, UpdateAndSendMessage);

                    SendMessage("Saving Internal URLs Export", 99, 100);
                    Save(fileSavePath);

                    SendMessage("Completed Internal URLs Export", 100, 100);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate Internal URLs export {WebsiteAuditCrawlId} {Operation}", _websiteAuditCrawlId, "Export");
                    // Rethrown after logging so the failure reaches the caller.
                    throw;
                }
            });

            return fileSavePath;
        }

        /// <summary>
        /// Matches the callback shape AddUrlsByScope takes and passes progress straight to
        /// SendMessage.
        /// </summary>
        private void UpdateAndSendMessage(string message, int processed, int total)
        {
            SendMessage(message, processed, total);
        }

        internal string ExportOld(string fileSavePath)
        {
            Export(() =>
            {
                // Post-increment sends steps 1 to 4 of 5, and completion then sends 5 of 5.
                int step = 1;
                int stepsTotal = 5;

                SendMessage("Building Internal URLs Export", step++, stepsTotal);

                try
                {
                    SendMessage("Adding URLs", step++, stepsTotal);
                    AddUrls(ProcessDatabaseSession, _websiteAuditCrawl, "Internal URLs", ReportQueryType.Internal, null);

                    SendMessage("Adding Internal URL Hint Data", step++, stepsTotal);
                    AddHintUrlsSheets("Internal URLs");

                    SendMessage("Saving Internal URLs Export", step++, stepsTotal);
                    Save(fileSavePath);

                    SendMessage("Completed Internal URLs Export", stepsTotal, stepsTotal);
                }
                catch (Exception ex)
                {
                    // Not rethrown here, so the method still returns the path after a failure.
                    Logger.Error(ex, "Failed to generate Internal URLs export {WebsiteAuditCrawlId} {Operation}", _websiteAuditCrawlId, "ExportOld");
                }
            });

            return fileSavePath;
        }
    }
}
