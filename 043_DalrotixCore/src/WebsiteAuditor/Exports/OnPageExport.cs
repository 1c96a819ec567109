/*
 * Builds an on-page spreadsheet export for one website audit crawl. Generate derives the save path
 * from the crawl and the "onpage" name. If a file already exists there, it returns the result of
 * SendFile. Otherwise it calls Export, which adds a "Readability" sheet and the "On Page" hint
 * sheets, then saves.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class OnPageExport : HintsExporter
{

    public OnPageExport(
        ILogger logger, 
        WebsiteAuditCrawl websiteAuditCrawl, 
        IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
    {
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var fileSavePath = GenerateExportsRootFilePath(websiteAuditCrawl, "onpage");

        try
        {
            // A failure while checking for an existing file is only logged, so control falls
            // through and the export is built again.
            if (IsExportAlreadyGenerated(fileSavePath))
            {
                return SendFile(fileSavePath);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to check for an existing OnPage export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
        }

        return Export(fileSavePath);
    }

    internal override string Export(string fileSavePath)
    {
        Export(() =>
        {

            // Errors inside the builder are logged rather than rethrown, so the path is returned
            // even when no file was saved.
            try
            {
                int currentOperation = 1;

                SendMessage("Adding URLs", currentOperation++, 2);
                AddUrls();

                SendMessage("Adding Hint Data", currentOperation++, 2);
                AddHintUrlsSheets("On Page");

                Save(fileSavePath);

                SendMessage("Completed Onpage Export", 2, 2);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to generate OnPage export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
            }
            
        });

        return fileSavePath;
    }
    

    void AddUrls()
    {
        AddHintUrlsSheet("Readability", "Readability");
    }
}
