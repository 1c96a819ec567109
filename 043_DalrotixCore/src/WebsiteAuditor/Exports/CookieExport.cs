/*
 * Writes the crawl's cookies to a single "Cookies" sheet, one row per cookie with its name,
 * third-party flag, expiration, domain, URL count and example linking URLs. Generate reuses an
 * existing file at the derived path; otherwise Export runs AddCookies inside the base exporter and
 * saves. Rows stop before MaximumRowCount.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Cookies.Query;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class CookieExport : HintsExporter
{
    readonly long _websiteAuditCrawlId;
    readonly IProcessDatabaseSession _databaseSession;

    public CookieExport(Serilog.ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
    {
        _websiteAuditCrawlId = websiteAuditCrawl.Id;
        _databaseSession = databaseSession;
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var fileSavePath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "cookie");

        // A failed existence check is logged, and the file is rebuilt.
        try
        {
            if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(fileSavePath))
            {
                return SendFile(fileSavePath);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to check for an existing Cookie export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
        }

        return Export(fileSavePath);
    }

    internal override string Export(string fileSavePath)
    {
        Export(() =>
        {
            try
            {
                int step = 1;

                SendMessage("Adding Cookies", step++, 2);

                AddCookies();

                // Saved even when AddCookies found no cookies and added no sheet.
                Save(fileSavePath);
                SendMessage("Completed Cookie Export", 2, 2);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to generate Cookie export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            }
        });
        return fileSavePath;
    }

    void AddCookies()
    {
        var cookies = _databaseSession.Query(new FetchCookiesQuery(true));

        // With no cookies, no worksheet is created at all.
        if (!cookies.HasItems())
        {
            return;
        }

        AddNewWorkSheet("Cookies");

        AddColumnHeader("Name", 1);
        AddColumnHeader("Third Party", 2);
        AddColumnHeader("Expiration", 3);
        AddColumnHeader("Domain", 4);
        AddColumnHeader("URLs", 5);
        AddColumnHeader("Example Linking URL 1", 6);
        AddColumnHeader("Example Linking URL 2", 7);
        AddColumnHeader("Example Linking URL 3", 8);
        AddColumnHeader("Example Linking URL 4", 9);
        AddColumnHeader("Example Linking URL 5", 10);

        // Row 1 holds the headers, so data starts at row 2.
        var r2 = 2;

        foreach (var cookie in cookies)
        {
            // The row equal to MaximumRowCount is never written: with a cap of 5, rows 2 to 4 hold
            // cookies.
            if (r2 == MaximumRowCount)
            {
                break;
            }

            this.AddCellValue(r2, 1, cookie.Name);
            this.AddCellValue(r2, 2, cookie.ThirdParty ? "Yes" : "No");
            this.AddCellValue(r2, 3, cookie.ExpiryTimespan);
            this.AddCellValue(r2, 4, cookie.Domain);
            this.AddCellValue(r2, 5, cookie.Urls);

            // A cookie with no URLs leaves the example columns empty. The cap check at the top of
            // the next pass still stops the loop.
            if (cookie.Urls == 0)
            {
                r2++;
            }
            else
            {
                // Example URLs are split on commas with empty entries dropped, and each goes in
                // the next column from column 6. For example, "a,,b" puts a in column 6 and b in
                // column 7. A null list writes nothing.
                var urls = cookie.ExampleUrls?.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                int r3 = 6;

                if (urls != null)
                {
                    foreach (var linking in urls)
                    {
                        this.AddCellValue(r2, r3, linking);

                        r3++;
                    }
                }
                urls = null;

                r2++;

                if (r2 == MaximumRowCount)
                {
                    break;
                }
            }
        }

        // The query's list is emptied once its rows are written.
        cookies.Clear();
        cookies = null;
    }
}
