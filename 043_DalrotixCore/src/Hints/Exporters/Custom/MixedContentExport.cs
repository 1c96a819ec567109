/*
 * Writes a CSV with one row for each insecure resource found on a page, giving the page, the
 * resource URL and its source. The export methods pass WriteData to the base writer, which reports
 * progress before the rows are built. Pages with insecure content are read a page of results at a
 * time, and each page URL then runs its own resource query, so the number of queries grows with
 * the number of pages. A single counter caps the total rows across all pages.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.IO;
using System.Web;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Hints.Exporters.Custom
{
    /// <summary>
    /// Mixed Content
    /// </summary>
    public sealed class MixedContentExport : CsvExportBase, ICustomHintExporter
    {
        private readonly Hint _hint;
        
        public MixedContentExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) 
            : base(websiteAuditCrawl, databaseSession)
        {
            _hint = hint;
        }
        
        public override string Export()
        {
            return null;
        }

        public override string ExportToString()
        {
            return WriteToString(this.WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(this.WriteData);
        }

        /// <summary>
        /// Any error is passed on to the caller.
        /// </summary>
        public void WriteData(TextWriter writer)
        {
            try
            {
                // Update current progress
                string hintTitle = HttpUtility.HtmlDecode(_hint.Title);
                IncrementStep();
                SendMessage($"Building {hintTitle} Export");
                ExportData(writer);
            }
            catch
            {
                throw;
            }
        }

        private void ExportData(TextWriter writer)
        {
            // A one-row probe avoids writing the header when there is nothing to list, and the
            // file then holds only "No urls available".
            if (!DatabaseSession.Query(new FetchUrlsWithInsecureContentQuery(1, 1)).HasItems())
            {
                WriteString(writer, "No urls available", true);
                return;
            }

            WriteString(writer, "URL", true);
            WriteString(writer, "Insecure URL", true);
            WriteString(writer, "Source", true);
            StartNewRow(writer);

            int pageNumber = 1;
            int rowNumber = 2;

            while (true)
            {
                // Each pass fetches the next page of results, and the loop ends on the first empty
                // page or when the row cap is reached.
                var urls = DatabaseSession.Query(new FetchUrlsWithInsecureContentQuery(pageNumber, 25000));
                if (!urls.HasItems())
                    break;

                foreach (var url in urls)
                {
                    // One query per page URL, with the crawl's resource-analysis setting passed
                    // through to it.
                    var resources = 
                        DatabaseSession.Query(new FetchInsecureResourcesByUrlIdQuery(url.UrlHash, WebsiteAuditCrawl.Settings.DoResourceAnalysis));

                    foreach (var resource in resources)
                    {
                        WriteString(writer, url.Url, true);
                        WriteString(writer, resource.Url, true);
                        WriteString(writer, resource.Source, true);

                        rowNumber++;
                        // The counter started at 2 to account for the header row. Reaching
                        // MaximumRowCount stops output at once, without starting another row.
                        if (rowNumber == MaximumRowCount)
                            break;

                        StartNewRow(writer);
                    }

                    // This leaves the per-page foreach, and the check below then ends the while,
                    // so the cap stops all three loops.
                    if (rowNumber == MaximumRowCount)
                        break;
                }

                if (rowNumber == MaximumRowCount)
                    break;

                // Advanced only when a whole page of results was written without reaching the cap.
                pageNumber++;
            }
        }
    }
}
