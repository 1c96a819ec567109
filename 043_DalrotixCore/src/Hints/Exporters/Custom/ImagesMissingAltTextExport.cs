/*
 * Writes a CSV of images that lack alt text, each paired with the page it appears on, for one hint
 * of a crawl. ExportToString and ExportToStream both pass WriteData to the base writer. WriteData
 * reports progress, then pulls rows page by page from the database session until a page comes back
 * empty or the row limit is reached.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.IO;
using System.Web;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Hints.Exporters.Custom
{
    /// <summary>
    /// Images Missing Alt Text
    /// </summary>
    public sealed class ImagesMissingAltTextExport : CsvExportBase, ICustomHintExporter
    {
        private readonly Hint _hint;
        
        public ImagesMissingAltTextExport(Hint hint, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) 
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
            // WriteData is passed as a callback, and the base class supplies the writer.
            return WriteToString(this.WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(this.WriteData);
        }

        /// <summary>
        /// Errors are logged and thrown on to the caller.
        /// </summary>
        public void WriteData(TextWriter writer)
        {
            try
            {
                // Update current progress
                string hintTitle = HttpUtility.HtmlDecode(_hint.Title);
                IncrementStep();
                SendMessage($"Building {hintTitle} Export");
                AddImagesWithMissingAltText(writer);
            }
            catch (Exception ex)
            {
                // The error is logged only when a Logger is set, and the bare throw keeps the
                // original stack trace.
                Logger?.Error(ex, "Error exporting images with missing alt text");
                throw;
            }
        }

        private void AddImagesWithMissingAltText(TextWriter writer)
        {
            // A one-item probe of the first page decides between the header and a placeholder, so
            // an empty result gives a file that holds only "No images available".
            if (!DatabaseSession.Query(new FetchImagesMissingAltTextWithPageUrlsQuery(1, 1)).HasItems())
            {
                WriteString(writer, "No images available", true);
                return;
            }

            WriteString(writer, "HTML URL", true);
            WriteString(writer, "Image URL", true);
            StartNewRow(writer);

            int pageNumber = 1;
            // The counter starts at 2 because the header takes row 1, and it is checked against
            // MaximumRowCount after each data row.
            int rowNumber = 2;

            while (true)
            {
                var urls = DatabaseSession.Query(new FetchImagesMissingAltTextWithPageUrlsQuery(PageSize, pageNumber));
                if (!urls.HasItems())
                    break;

                foreach (var image in urls)
                {
                    WriteString(writer, image.HtmlUrl);
                    WriteString(writer, image.ImageUrl);

                    rowNumber++;
                    // For example, with a MaximumRowCount of 5 the counter goes 3, 4, 5, so output
                    // ends after the third data row and no new row is started.
                    if (rowNumber == MaximumRowCount)
                        break;

                    StartNewRow(writer);
                }

                // The check is repeated because the break above only leaves the foreach.
                if (rowNumber == MaximumRowCount)
                    break;

                pageNumber++;
            }
        }
    }
}
