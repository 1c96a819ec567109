/*
 * Builds a redirects spreadsheet export for one website audit crawl. Generate reuses a file
 * already at the "redirects" path, and otherwise calls Export, which adds a redirect chain sheet
 * and the "Redirects" hint sheets, then saves. The chain sheet pages through redirecting URLs 100
 * at a time and writes each URL's status and first source. It then queries that URL's chain and
 * lays the hops out in pairs of columns to the right.
 */
using Serilog;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Internal;
using Dalrotix.Core.WebsiteAuditor.Internal.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class RedirectExport : HintsExporter
{
    /// <summary>
    /// Captured from the crawl at construction and used only to tag log entries.
    /// </summary>
    private readonly long _websiteAuditCrawlId;

    public RedirectExport(
        ILogger logger,
        WebsiteAuditCrawl websiteAuditCrawl,
        IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
    {
        _websiteAuditCrawlId = websiteAuditCrawl.Id;
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var fileSavePath = GenerateExportsRootFilePath(websiteAuditCrawl, "redirects");
        
        try
        {
            // If checking for an existing file throws, the error is logged and a fresh export is
            // built.
            if (IsExportAlreadyGenerated(fileSavePath))
            {
                return SendFile(fileSavePath);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to check for an existing Redirects export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
        }

        return Export(fileSavePath);
    }

    internal override string Export(string fileSavePath)
    {
        Export(() =>
        {
            int currentOperation = 1;
            const int totalOperations = 12;

            SendMessage("Building Redirects Export", currentOperation++, totalOperations);

            // Any exception in a step is logged and skips the remaining steps, yet Export still
            // returns the path.
            try
            {
                SendMessage("Adding Redirect Chains", currentOperation++, totalOperations);
                AddRedirectChains();

                SendMessage("Adding Hint Data", currentOperation++, totalOperations);
                AddHintUrlsSheets("Redirects");

                SendMessage("Saving Redirects Export", currentOperation++, totalOperations);
                Save(fileSavePath);

                SendMessage("Completed Redirects Export", totalOperations, totalOperations);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to generate Redirects export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            }
            
        });

        return fileSavePath;
    }

    void AddRedirectChains()
    {
        // A one-row probe decides whether the sheet is created at all; with no redirects, no
        // "Redirect Chains" sheet is added.
        var countResult = ProcessDatabaseSession.Query(
            new FetchRedirectsQuery(pageNumber: 1, pageSize: 1));

        if (countResult.Count == 0)
        {
            return;
        }
        
        AddNewWorkSheet("Redirect Chains");

        // Row 1 is kept for headers, which are written only after all rows, because the number of
        // hop columns is known only then.
        int currentRow = 2;
        int pageNumber = 1;

        // Each redirect destination needs 2 columns, plus we need 3 columns for the source URL
        int columnCount = 1;

        while (true)
        {
            var results = ProcessDatabaseSession.Query(
                new FetchRedirectsQuery(
                    pageNumber: pageNumber,
                    pageSize: 100));

            if (!results.HasItems())
            {
                break;
            }

            foreach (var redirectUrl in results)
            {
                AddCellValue(currentRow, 1, redirectUrl.Url);
                AddCellValue(currentRow, 2, redirectUrl.HttpStatus);
                AddCellValue(currentRow, 3, redirectUrl.ParentUrl);

                var redirectChainResults = ProcessDatabaseSession.Query(
                    new FetchUrlRedirectChainQuery(
                        redirectUrl.RedirectUrlHash));

                // Stays 0 if the chain is empty, which keeps the limit message below from being
                // written.
                int finalStatus = 0;
                // Columns 1 to 3 hold URL, status and source, and each hop then takes a URL column
                // and a status column, so a two-hop chain fills 4 to 7 and leaves locationIndex at
                // 8.
                int locationIndex = 4;

                foreach (var redirectChainItem in redirectChainResults)
                {
                    AddCellValue(currentRow, locationIndex++, redirectChainItem.Url);

                    finalStatus = redirectChainItem.HttpStatus;

                    if (redirectChainItem.PingPong)
                    {
                        AddCellValue(currentRow, locationIndex, $"{redirectChainItem.HttpStatus} Redirect Ping-Pong");
                    }
                    else
                    {
                        AddCellValue(currentRow, locationIndex, redirectChainItem.HttpStatus);
                    }

                    locationIndex++;
                }

                // When the last recorded hop still has a 3xx status, the message goes in the next
                // free column after the last pair.
                if (finalStatus is > 299 and < 400)
                {
                    AddCellValue(currentRow, locationIndex, "Maximum Redirect Limit Reached");
                }

                // Work out how many columns this is going to take.
                // Each redirect destination needs 2 columns, plus we need 
                // 3 columns for the source URL
                var requiredColumnsForThisRow = locationIndex - 3;
                
                // For n hops locationIndex ends at 4 + 2n, giving 2n + 1 here; the widest row
                // wins, and halving it later gives n header pairs.
                if (requiredColumnsForThisRow > columnCount)
                {
                    columnCount = requiredColumnsForThisRow;
                }
                
                currentRow++;

                // Output again?
                if (currentRow == MaximumRowCount)
                {
                    break;
                }
            }

            // Repeats the row-limit check so the outer paging loop also stops; written rows span 2
            // to MaximumRowCount minus 1.
            if (currentRow == MaximumRowCount)
            {
                break;
            }

            pageNumber++;
        }

        // Add URL column headers
        AddColumnHeader("URL", 1 );
        AddColumnHeader("HTTP Status Code", 2);
        AddColumnHeader("First Source URL", 3);
        
        // With the starting columnCount of 1, or only empty chains, columnCount / 2 is 0 and no
        // hop headers are added.
        int startValue = 4;

        // Easier to just create enough columns for max redirects we got, rather than
        // try to work through each URL to work out specifics
        for (int i = 0; i < (columnCount / 2); i++)
        {
            AddColumnHeader("Redirect Location URL", startValue);
            startValue++;

            AddColumnHeader("Redirect HTTP Status Code", startValue);
            startValue++;
        }
    }
}
