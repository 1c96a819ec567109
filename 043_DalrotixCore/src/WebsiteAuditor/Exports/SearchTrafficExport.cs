/*
 * Builds an organic search traffic spreadsheet export for one website audit crawl. Generate reuses
 * a file already at the "organic-traffic" path. Otherwise Export adds the "Organic Search Traffic"
 * hint sheets and saves, sending a message before each step. This export has no sheets of its own
 * beyond the hint sheets.
 */
using Serilog;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class SearchTrafficExport : HintsExporter
{
    public SearchTrafficExport(
        ILogger logger,
        WebsiteAuditCrawl websiteAuditCrawl,
        IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
    {
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var fileSavePath = GenerateExportsRootFilePath(websiteAuditCrawl, "organic-traffic");
        
        try
        {
            // If this check throws, the error is logged and the export is built again rather than
            // failing.
            if (IsExportAlreadyGenerated(fileSavePath))
            {
                return SendFile(fileSavePath);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to check for an existing Organic Search Traffic export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
        }

        return Export(fileSavePath);
    }

    internal override string Export(string fileSavePath)
    {
        Export(() =>
        {
            int currentOperation = 1;
            const int totalOperations = 12;

            SendMessage("Building Organic Search Traffic Export", currentOperation++, totalOperations);

            // Errors from adding sheets or saving are logged, not rethrown, so the path below is
            // returned whether or not a file was written.
            try
            {
                SendMessage("Adding Organic Search Traffic Data", currentOperation++, totalOperations);
                AddHintUrlsSheets("Organic Search Traffic");

                SendMessage("Saving Organic Search Traffic Export", currentOperation++, totalOperations);
                Save(fileSavePath);

                SendMessage("Completed Organic Search Traffic Export", totalOperations, totalOperations);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to generate Organic Search Traffic export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
            }
            
        });

        return fileSavePath;
    }
}
