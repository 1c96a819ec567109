/*
 * Builds a page resources spreadsheet export for one website audit crawl. Generate reuses a file
 * already at the "page-resources" path and otherwise calls Export. Export hands the session,
 * crawl, sheet name and Resources query type to AddUrlsByScope, relays its messages through
 * UpdateAndSendMessage, then saves. ExportOld is a separate path that adds resource URLs, a sheet
 * of images missing alt text and the "Resources" hint sheets, sending step-based messages.
 */
using Serilog;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class ResourcesExport : HintsExporter
{
    /// <summary>
    /// Kept because both export paths pass the whole crawl to the URL-adding helpers; the Id copy
    /// below tags log entries.
    /// </summary>
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly long _websiteAuditCrawlId;


    public ResourcesExport(
        ILogger logger, 
        WebsiteAuditCrawl websiteAuditCrawl,
        IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _websiteAuditCrawlId = websiteAuditCrawl.Id;
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var fileSavePath = GenerateExportsRootFilePath(websiteAuditCrawl, "page-resources");
        
        try
        {
            // A failure in this check is logged and the export is rebuilt instead of returned.
            if (IsExportAlreadyGenerated(fileSavePath))
            {
                return SendFile(fileSavePath);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to check for an existing Resource URLs export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
        }

        return Export(fileSavePath);
    }

    internal override string Export(string fileSavePath)
    {
        Export(() =>
        {
            // Messages here count out of 100: 1 before the URL work, 99 before saving and 100 on
            // completion, with AddUrlsByScope's own callback messages in between.
            SendMessage("Building Page Resources Export", 1, 100);
            
            try
            {
                AddUrlsByScope(
                                 ProcessDatabaseSession,
                                 _websiteAuditCrawl,
                                 "Resource URLs",
                                 ReportQueryType.Resources,
                                 UpdateAndSendMessage);

                SendMessage("Saving Page Resources Export", 99, 100);
                Save(fileSavePath);

                SendMessage("Completed Page Resources Export", 100, 100);
            }
            catch (Exception e)
            {
                // The operation name in the log entry separates these failures from ExportOld's,
                // which log the same message; the path is returned either way.
                Logger.Error(e, "Failed to generate Resource URLs export {WebsiteAuditCrawlId} {Operation}", _websiteAuditCrawlId, nameof(Export));
            }
            
        });

        return fileSavePath;
    }

    /// <summary>
    /// Passed to AddUrlsByScope as its callback and forwards each call unchanged to SendMessage.
    /// </summary>
    void UpdateAndSendMessage(string message, int processed, int total)
    {
        SendMessage(message, processed, total);
    }

    internal string ExportOld(string fileSavePath)
    {
        Export(() =>
        {
            try
            {
                int currentOperation = 1;
                // Three steps: resource URLs, images missing alt text, and hint data; the
                // completion message reuses the total.
                int totalOperations = 3;

                SendMessage("Adding Page Resource URLs", currentOperation++, totalOperations);
                AddUrls(ProcessDatabaseSession,
                        _websiteAuditCrawl,
                        "Resource URLs",
                        ReportQueryType.Resources);

                SendMessage("Adding Images Missing Alt Text", currentOperation++, totalOperations);
                AddImagesWithMissingAltText();

                SendMessage("Adding Page Resource Hint Data", currentOperation++, totalOperations);
                AddHintUrlsSheets("Resources");

                Save(fileSavePath);

                SendMessage("Completed Page Resource URLs Export", totalOperations, totalOperations);

            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to generate Resource URLs export {WebsiteAuditCrawlId} {Operation}", _websiteAuditCrawlId, nameof(ExportOld));
            }
            
        });

        return fileSavePath;
    }

    void AddImagesWithMissingAltText()
    {
        // A single-row probe; when no image lacks alt text, the sheet is not created.
        var urlHashesResult = ProcessDatabaseSession.Query(
            new FetchImageUrlHashesWithMissingAltTextQuery(
                pageIndex: 1,
                pageSize: 1));

        if (!urlHashesResult.HasItems())
        {
            return;
        }
        
        // The sheet name comes from the "ImagesWithoutAltText" hint rather than a literal.
        var hint = HintsClient.Get("ImagesWithoutAltText");

        AddNewWorkSheet(hint.SheetName);

        // Each URL column is passed to AdjustUrlColumn, and the five example columns 3 to 7
        // receive referencing URLs below.
        AddColumnHeader("Image URL", 1);
        AdjustUrlColumn(1);

        AddColumnHeader("No. Referencing URLs", 2);
        AddColumnHeader("Example URL 1", 3);
        AdjustUrlColumn(3);
        AddColumnHeader("Example URL 2", 4);
        AdjustUrlColumn(4);
        AddColumnHeader("Example URL 3", 5);
        AdjustUrlColumn(5);
        AddColumnHeader("Example URL 4", 6);
        AdjustUrlColumn(6);
        AddColumnHeader("Example URL 5", 7);
        AdjustUrlColumn(7);

        // Data starts on row 2 under the headers; pages are read until one comes back empty or the
        // row limit is hit.
        int pageNumber = 1;
        int currentRow = 2;

        while (true)
        {
            // Arguments are passed positionally here, PageSize then pageNumber, unlike the named
            // pageIndex/pageSize probe above.
            urlHashesResult = ProcessDatabaseSession.Query(
                new FetchImageUrlHashesWithMissingAltTextQuery(
                    PageSize,
                    pageNumber));

            if (!urlHashesResult.HasItems())
            {
                break;
            }

            foreach (var urlHashResult in urlHashesResult)
            {
                AddCellValue(currentRow, 1, urlHashResult.Url);

                var referencingUrlsResult = ProcessDatabaseSession.Query(
                    new FetchUrlsReferencingImagesWithMissingAltTextQuery(
                        urlHashResult.UrlHash,
                        5,
                        1,
                        false));

                // Referencing URLs fill columns from 3 rightward, one per result, so three results
                // land in columns 3, 4 and 5.
                int urlColumn = 3;
                foreach (var referencingUrl in referencingUrlsResult)
                {
                    AddCellValue(currentRow, urlColumn, referencingUrl.Url);
                    urlColumn += 1;
                }

                currentRow += 1;

                // Output again?
                if (MaximumRowCount == currentRow)
                {
                    break;
                }
            }

            // Repeats the row-limit test so paging stops too, not just the inner loop.
            if (MaximumRowCount == currentRow)
            {
                break;
            }

            pageNumber++;
        }
    }
}
