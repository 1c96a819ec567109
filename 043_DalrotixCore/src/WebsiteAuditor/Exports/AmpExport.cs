/*
 * Produces the AMP hints workbook for a crawl. Generate derives the export path from the crawl
 * and, when a file is already there, sends it instead of building it again. Otherwise Export
 * builds the hint URL sheets for the AMP section inside the base exporter's Export(Action),
 * reports progress and saves to that path.
 */
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class AmpExport : HintsExporter
{
    public AmpExport(Serilog.ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
    {
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var fileSavePath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "amp");

        // A failure while checking for an existing file is logged, and the export is rebuilt
        // rather than aborted.
        try
        {
            if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(fileSavePath))
            {
                return SendFile(fileSavePath);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to check for an existing AMP export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
        }

        return Export(fileSavePath);
    }

    internal override string Export(string fileSavePath)
    {
        Export(() =>
        {
            int step = 1;

            SendMessage("Building AMP Export", step++, 12);

            try
            {
                SendMessage("Adding AMP Hint Data", step++, 12);
                AddHintUrlsSheets("AMP");

                SendMessage("Saving AMP Export", step++, 12);
                Save(fileSavePath);
                // Reports 12 of 12 directly, so progress jumps from step 3 to the end.
                SendMessage("Completed AMP Export", 12, 12);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to generate AMP export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
            }
        });
        // The path is returned even when building failed, because that exception was logged and
        // swallowed inside the callback.
        return fileSavePath;
    }
}
