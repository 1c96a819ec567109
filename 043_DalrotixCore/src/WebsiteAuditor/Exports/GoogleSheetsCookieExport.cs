/*
 * Writes a crawl's cookie data as a delimited table to a file, a string or a stream, with each of
 * the three export methods handing the same WriteData routine to a base-class writer helper.
 * Export reuses a file already at the generated path and deletes a partial file if writing fails.
 * WriteData queries cookies through the database session, writes a header row and then one row per
 * cookie until MaximumRowCount is reached, and reports two progress stages.
 */
using System.IO;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class GoogleSheetsCookieExport : CsvExportBase
{
    private readonly long _websiteAuditCrawlId;
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly IProcessDatabaseSession _databaseSession;

    public GoogleSheetsCookieExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
    {
        _websiteAuditCrawlId = websiteAuditCrawl.Id;
        _websiteAuditCrawl = websiteAuditCrawl;
        _databaseSession = databaseSession;
    }

    public override string Export()
    {
        var tempPath = GenerateReportExportFilePath(_websiteAuditCrawl, "cookie");

        // An existing file at this path is returned as is, without being rewritten.
        if (!File.Exists(tempPath))
        {
            try
            {
                WriteFile(tempPath, WriteData);
            }
            catch
            {
                // Removing the partial file matters because the existence check above would
                // otherwise return it as complete on the next call.
                File.Delete(tempPath);
                throw;
            }
        }

        return tempPath;
    }

    public override string ExportToString()
    {
        return WriteToString(WriteData);
    }

    public override StreamReader ExportToStream()
    {
        return WriteToStream(WriteData);
    }

    private void WriteData(TextWriter writer)
    {
        try
        {
            var stage = 1;

            SendMessage("Adding Cookies", stage++, 2);

            var cookies = _databaseSession.Query(new Cookies.Query.FetchCookiesQuery(true));

            // With no cookies, the output is a single message cell and progress goes straight to
            // stage 2.
            if (!cookies.HasItems())
            {
                WriteString(writer, "No cookies data available");
                SendMessage("Completed Cookie Export", 2, 2);
                return;
            }

            WriteString(writer, "Name");
            WriteString(writer, "Third Party");
            WriteString(writer, "Expiration");
            WriteString(writer, "Domain");
            WriteString(writer, "URLs");
            WriteString(writer, "Example Linking URL 1");
            WriteString(writer, "Example Linking URL 2");
            WriteString(writer, "Example Linking URL 3");
            WriteString(writer, "Example Linking URL 4");
            WriteString(writer, "Example Linking URL 5");
            StartNewRow(writer);

            // The header occupies row 1, so counting starts at 2 for the first cookie row.
            var rowIndex = 2;

            foreach (var cookie in cookies)
            {

                // With MaximumRowCount 3, the header and one cookie row are written before either
                // check stops the loop.
                if (rowIndex == MaximumRowCount)
                {
                    break;
                }

                WriteString(writer, cookie.Name);
                WriteString(writer, cookie.ThirdParty ? "Yes" : "No");
                WriteString(writer, cookie.ExpiryTimespan);
                WriteString(writer, cookie.Domain);
                WriteNumber(writer, cookie.Urls);

                // A cookie with no URLs gets no example cells, so its row ends after the count.
                if (cookie.Urls == 0)
                {
                    rowIndex++;
                    StartNewRow(writer);
                    continue;
                }

                // Each comma-separated piece becomes its own cell after the URL count, and empty
                // pieces are dropped, so "a,,b" yields two cells.
                var exampleUrlsArray = cookie.ExampleUrls.Split([
                    ","
                ], StringSplitOptions.RemoveEmptyEntries);

                foreach (var example in exampleUrlsArray)
                {
                    WriteString(writer, example);
                }

                rowIndex++;

                // Stopping here avoids starting an empty trailing row once the cap is hit.
                if (rowIndex == MaximumRowCount)
                {
                    break;
                }

                StartNewRow(writer);

            }

            cookies.Clear();
            cookies = null;
            SendMessage("Completed Cookie Export", 2, 2);
        }
        catch (Exception ex)
        {
            // Failures are logged and passed on to the caller.
            Logger.Error(ex, "Failed to generate Cookie export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            throw;
        }
    }
}
