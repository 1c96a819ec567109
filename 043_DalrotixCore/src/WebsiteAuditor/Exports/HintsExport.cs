/*
 * Builds the hints workbook for a crawl at a fixed path, and reuses a file already saved there
 * when one exists. Generate checks that path first and passes an existing file to SendFile.
 * Otherwise, or if the check throws, it calls Export, which fetches the hints grouped by category,
 * adds the URL sheets for each category and saves to the same path. Progress goes out through
 * SendMessage as a step number and a total.
 */
using System;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    public class HintsExport : HintsExporter
    {
        private readonly string _filePath;

        public HintsExport(ILogger logger,
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
            // The path is fixed once per instance, so the existence checks and Export all use the
            // same file.
            _filePath = GenerateExportsRootFilePath(websiteAuditCrawl, "hints");
        }

        /// <summary>
        /// Returns the stored path when a file already exists there and null otherwise, so callers
        /// can test for null before generating.
        /// </summary>
        public string IsExportAlreadyGenerated()
        {
            if (IsExportAlreadyGenerated(_filePath))
            {
                return _filePath;
            }

            return null;
        }

        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            try
            {
                if (IsExportAlreadyGenerated(_filePath))
                {
                    return SendFile(_filePath);
                }
            }
            catch (Exception ex)
            {
                // A failed existence check is only logged, so generation goes on to build a fresh
                // export.
                Logger.Error(ex, "Failed to check for an existing hints export {WebsiteAuditCrawlId}", websiteAuditCrawl.Id);
            }

            return Export(_filePath);
        }

        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                try
                {
                    var i = 1;
                    var count = 5;

                    SendMessage("Fetching Hints", i++, count);
                    var hintsGroupedByCategory =
                        HintsClient.FetchHintsGrouped();

                    // After the fetch step, the total becomes the number of hint categories.
                    count = hintsGroupedByCategory.Count;

                    foreach (var hintCategory in hintsGroupedByCategory)
                    {
                        SendMessage($"Adding {hintCategory.Key} Hint Sheets", i++, count);
                        AddHintUrlsSheets(hintCategory.Key);
                    }

                    SendMessage("Saving Section Hints Export", i++, count);
                    Save(fileSavePath);

                    SendMessage("Completed Section Hints Export", count, count);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate hints export {FilePath}", fileSavePath);
                    // Rethrowing after logging passes the failure out of the action given to
                    // Export instead of continuing.
                    throw;
                }
            });

            return fileSavePath;
        }
    }
}
