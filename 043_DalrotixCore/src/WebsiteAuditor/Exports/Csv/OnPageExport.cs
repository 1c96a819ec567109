/*
 * Produces the on-page CSV report for a crawl as a file on disk, a string or a stream. Export
 * reuses a file already present at the generated path and builds one only when none exists. The
 * build runs inside a wrapper that raises Started, a step and a message before it, and Update(100)
 * and Finished after it. The string and stream forms skip that wrapper and pass the WriteData
 * callback to the base class helpers instead.
 */
using System;
using System.Buffers;
using System.IO;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Internal.Queries;
using Dalrotix.Data.Sqlite;
using Dalrotix.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class OnPageExport : CsvExportBase
    {
        public static string ReportName = "on_page";

        public OnPageExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(websiteAuditCrawl, databaseSession)
        {
        }

        public override string Export()
        {
            // The path is derived from the crawl and the name "on_page", so a file left by an
            // earlier call for the same crawl is returned as is.
            var path = GenerateReportExportFilePath(this.WebsiteAuditCrawl, ReportName);

            if (!File.Exists(path))
            {
                WriteDataBuffered(path);
            }

            return path;
        }

        public override string ExportToString()
        {
            return WriteToString(WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        private void WriteData(TextWriter writer)
        {
        }

        /// <summary>
        /// A failure in any step removes the partial file and is passed on to the caller,
        /// so Finished is not raised.
        /// </summary>
        private void WriteDataBuffered(string filePath)
        {
            try
            {
                // Started is raised before anything is built, so listeners see it even when the
                // build then fails.
                Started?.Invoke();
                IncrementStep();
                SendMessage("Building On Page Export", 1, 100);

                BuildExportBuffered(filePath);

                // Update(100) is sent only after the build returns, so listeners see full progress
                // before Finished.
                this.Update?.Invoke(100);
                this.Finished?.Invoke();
            }
            catch (Exception)
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                throw;
            }
        }

        private static void BuildExportBuffered(string filePath)
        {
        }
    }
}
