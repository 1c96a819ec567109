/*
 * Builds the External URLs spreadsheet export for a crawl, reusing a file already generated at the
 * crawl's "external" export path and otherwise building a new one. Export runs its steps inside
 * the base class's delegate-taking Export overload: the External URLs sheet comes from the shared
 * AddUrls helper, then AddExternalDomainsSheet pages domain counts out of the process database,
 * and the workbook is saved. Exceptions in both the existence check and the build are logged
 * rather than thrown, so callers get the path back either way.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class ExternalExport : HintsExporter
{
    /// <summary>
    /// Total used for every progress message; the stage counter only reaches 3 before the final
    /// message reports this value out of itself.
    /// </summary>
    private const int ProgressStages = 17;

    private readonly long _websiteAuditCrawlId;
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly IProcessDatabaseSession _databaseSession;

    public ExternalExport(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        : base(logger, websiteAuditCrawl, databaseSession)
    {
        _websiteAuditCrawlId = websiteAuditCrawl.Id;
        _websiteAuditCrawl = websiteAuditCrawl;
        _databaseSession = databaseSession;
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // The path depends only on the crawl and the "external" tag, so repeated calls for one
        // crawl resolve to the same file.
        var tempPath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "external");

        try
        {
            if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(tempPath))
            {
                // File exists, just send it
                return SendFile(tempPath);
            }
        }
        catch (Exception ex)
        {
            // A failed existence check is only logged; execution falls through and regenerates the
            // export.
            Logger.Error(ex, "Failed to check for an existing External URLs export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
        }

        return Export(tempPath);
    }

    internal override string Export(string fileSavePath)
    {
        Export(() =>
        {
            try
            {
                var stage = 1;

                SendMessage("Adding External URLs", stage++, ProgressStages);
                AddUrls(ProcessDatabaseSession, _websiteAuditCrawl,"External URLs", ReportQueryType.External);

                SendMessage("Adding External Domains", stage++, ProgressStages);
                AddExternalDomainsSheet();

                SendMessage("Saving External URL Export", stage++, ProgressStages);
                Save(fileSavePath);

                // The final message jumps straight to the full stage count instead of using the
                // counter.
                SendMessage("Completed External URL Export", ProgressStages, ProgressStages);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to generate External URLs export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            }
        });

        return fileSavePath;
    }

    private void AddExternalDomainsSheet()
    {
        const string sheetName = "External Domains";
        const int pageSize = 500;

        var page = 1;

        // A one-row probe of page 1 decides whether the sheet is created at all, so a crawl with
        // no external domains produces no empty "External Domains" sheet.
        var query = new Links.Query.ExternalDomainsQuery(_websiteAuditCrawlId, page, 1);
        var result = _databaseSession.Query(query);

        if (!result.HasItems())
        {
            return;
        }

        AddNewWorkSheet(sheetName);
        AddColumnHeader("Domain", 1);
        AddColumnHeader("Links", 2);

        // Row 1 holds the headers, so data starts at row 2.
        var i = 2;

        while (true)
        {
            query = new Links.Query.ExternalDomainsQuery(_websiteAuditCrawlId, page, pageSize);
            result = _databaseSession.Query(query);

            if (!result.HasItems())
            {
                break;
            }

            foreach (var domain in result)
            {
                AddCellValue(i, 1, domain.Domain);
                AddCellValue(i, 2, domain.Links);
                i++;

                // The row equal to MaximumRowCount is never written, so the last data row is
                // MaximumRowCount minus one.
                if (i == MaximumRowCount)
                {
                    break;
                }
            }

            // The inner break only leaves the foreach; this repeat check ends the paging loop too.
            if (i == MaximumRowCount)
            {
                break;
            }

            // Paging continues until a page comes back empty.
            page++;
        }
    }
}
