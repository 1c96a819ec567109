/*
 * Produces a CSV of a crawl's URL resources from a database report query, either into a file named
 * from the crawl and ReportName or into a string or stream. Every path builds the same query
 * settings from QueryType, reads the result total and headers once, writes a header row, then
 * pages through the rows in pages of PageSize, leaving out internal key columns. The file path
 * writes the header and each page through separate WriteFile calls, so only one page of items is
 * handled at a time. The string and stream paths write everything through a single writer.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

public class ReportQueryCsvExportBase(
    WebsiteAuditCrawl websiteAuditCrawl,
    IProcessDatabaseSession databaseSession)
    : CsvExportBase(websiteAuditCrawl, databaseSession)
{
    /// <summary>
    /// Selects the column set through DataBuilder.Columns and decides whether the Resources join is
    /// added.
    /// </summary>
    public ReportQueryType QueryType { get; set; }
    /// <summary>
    /// Read only when building the export file path.
    /// </summary>
    public string ReportName { get; set; }

    public override string Export()
    {
        // Export function that works from the database, which we can - theoretically - use for all of the tables
        // Easier to maintain & we should make it easier to update these exports.
        var filePath = GenerateReportExportFilePath(WebsiteAuditCrawl, ReportName);
        // If a file for this crawl and report name already exists, it is returned as is, so a
        // repeated call neither regenerates nor overwrites it.
        if (!File.Exists(filePath))
        {
            WriteDataBuffered(filePath);
        }

        return filePath;
    }

    public override string ExportToString()
    {
        return WriteToString(WriteData);
    }

    public override StreamReader ExportToStream()
    {
        return WriteToStream(WriteData);
    }

    /// <summary>
    /// This unbuffered path is shared by ExportToString and ExportToStream, and every row goes to
    /// the one writer they supply.
    /// </summary>
    void WriteData(TextWriter writer)
    {
        Started?.Invoke();

        SendMessage("Starting to Generate Export", 1, 100);

        // Columns come from DataBuilder for this crawl and query type, with the third argument
        // true in both paths.
        var reportQuerySettings = new ReportQuerySettings<UrlResource>(WebsiteAuditCrawl.Id, WebsiteAuditCrawl.Settings, QueryType);
        reportQuerySettings.Columns = DataBuilder.Columns(WebsiteAuditCrawl, QueryType, true);

        // Only the Resources query type needs a join; every other type keeps the default join of the
        // settings.
        switch (QueryType)
        {
            case ReportQueryType.Resources:
                reportQuerySettings.Join = TableJoin.ResourceByUrl;
                break;
        }

        var type = typeof(UrlResource);
        // This first query is used only for its Total and Headers; AddRows fetches the rows
        // themselves page by page.
        var result = DatabaseSession.QueryWithAttach(new ReportQuery<UrlResource>(type.Name, reportQuerySettings));

        // With no matching rows the output holds only the message line, and the method returns
        // without raising Finished.
        if (result.Total == 0)
        {
            WriteString(writer, "No data available for this export.");
            SendMessage("Finished Export", 100, 100);
            return;
        }

        AddHeaderForReportQueryResults(result, writer);

        SendMessage("Building Export", 2, 100);

        AddRows(reportQuerySettings, type, writer);

        SendMessage("Finished Export", 100, 100);
        Finished?.Invoke();
    }

    /// <summary>
    /// Buffered export path used by <see cref="Export"/>. Writes each page of rows directly to
    /// <paramref name="filePath"/>, so peak memory stays bounded for very large exports.
    /// </summary>
    void WriteDataBuffered(string filePath)
    {
        Started?.Invoke();

        SendMessage("Starting to Generate Export", 1, 100);

        var reportQuerySettings = new ReportQuerySettings<UrlResource>(WebsiteAuditCrawl.Id, WebsiteAuditCrawl.Settings, QueryType);
        reportQuerySettings.Columns = DataBuilder.Columns(WebsiteAuditCrawl, QueryType, true);

        switch (QueryType)
        {
            case ReportQueryType.Resources:
                reportQuerySettings.Join = TableJoin.ResourceByUrl;
                break;
        }

        var type = typeof(UrlResource);
        var intialResult = DatabaseSession.QueryWithAttach(new ReportQuery<UrlResource>(type.Name, reportQuerySettings));

        if (intialResult.Total == 0)
        {
            // The empty case writes the message instead of a header and still raises Finished
            // before returning.
            WriteFile(filePath, writer => {
                WriteString(writer, "No data available for this export.");
});
            SendMessage("Finished Export", 100, 100);
            Finished?.Invoke();
            return;
        }

        WriteFile(filePath, writer => {
            AddHeaderForReportQueryResults(intialResult, writer);
});
        SendMessage("Building Export", 2, 100);

        // The header has already been written by this point, and the rows follow page by page in
        // later WriteFile calls.
        AddRowsBuffered(reportQuerySettings, type, filePath);

        SendMessage("Finished Export", 100, 100);
        Finished?.Invoke();
    }

    /// <summary>
    /// Reads pages starting at 1 until a page comes back empty or MaximumRowCount rows have been
    /// written. For example, with PageSize 1000 and MaximumRowCount 2500, pages 1 and 2 are written
    /// in full, page 3 stops after its 500th row, and the loop condition then ends paging.
    /// </summary>
    void AddRows(ReportQuerySettings<UrlResource> reportQuerySettings, Type type, TextWriter writer)
    {
        int page = 1;
        var rowCount = 0;

        do
        {
            var result = DatabaseSession.QueryWithAttach(
                new ReportQuery<UrlResource>(type.Name, reportQuerySettings, page, PageSize, false, false, true));

            if (!result.Items.HasItems()) break;

            foreach (var item in result.Items)
            {
                // An item that is not a dictionary ends the rest of this page, but paging
                // continues with the next page.
                if (!(item is IDictionary<string, object> item1))
                {
                    break;
                }

                foreach (var key in item1.Keys)
                {
                    // Id, RowNumber and UrlHash are never written, so each row holds only the
                    // remaining keys in the dictionary's key order.
                    if (string.Equals(key, nameof(UrlResource.Id), StringComparison.Ordinal) ||
                        string.Equals(key, nameof(UrlResource.RowNumber), StringComparison.Ordinal) ||
                        string.Equals(key, nameof(UrlResource.UrlHash), StringComparison.Ordinal)) continue;

                    // Url and ParentUrl are written with replaceCommas off; every other value with it on.
                    var quote = !(string.Equals(key, nameof(UrlResource.Url), StringComparison.Ordinal) ||
                                  string.Equals(key, nameof(UrlResource.ParentUrl), StringComparison.Ordinal));
                    WriteValue(writer, item1[key], replaceCommas: quote);
                }

                StartNewRow(writer);

                rowCount++;
                // This exits the item loop only; the do-while condition then stops any further
                // pages.
                if (rowCount >= MaximumRowCount) break;
            }

            page++;
        } while (rowCount < MaximumRowCount);
    }

    /// <summary>
    /// Paginates the export query and writes each page to the CSV via
    /// <see cref="CsvExportBase.WriteFile"/>. This is the path used by
    /// <see cref="ReportQueryCsvExportBase.Export"/>.
    /// </summary>
    void AddRowsBuffered(ReportQuerySettings<UrlResource> reportQuerySettings, Type type, string filePath)
    {
        // Uses the same paging as AddRows, but each non-empty page is written in its own WriteFile
        // call on filePath.
        var page = 1;
        var rowCount = 0;

        while (true)
        {
            var result = DatabaseSession.QueryWithAttach(
                new ReportQuery<UrlResource>(type.Name, reportQuerySettings, page, PageSize, false, false, true));

            if (!result.Items.HasItems()) break;

            WriteFile(filePath, writer => {
                foreach (var item in result.Items)
                {
                    if (!(item is IDictionary<string, object> item1))
                    {
                        break;
                    }

                    foreach (var key in item1.Keys)
                    {
                        if (string.Equals(key, nameof(UrlResource.Id), StringComparison.Ordinal) ||
                            string.Equals(key, nameof(UrlResource.RowNumber), StringComparison.Ordinal) ||
                            string.Equals(key, nameof(UrlResource.UrlHash), StringComparison.Ordinal)) continue;

                        var quote = !(string.Equals(key, nameof(UrlResource.Url), StringComparison.Ordinal) ||
                                      string.Equals(key, nameof(UrlResource.ParentUrl), StringComparison.Ordinal));
                        WriteValue(writer, item1[key], replaceCommas: quote);
                    }

                    StartNewRow(writer);

                    // Inside the lambda the cap is the literal 1048570 rather than
                    // MaximumRowCount, and reaching it ends only this page's loop.
                    if (++rowCount >= 1048570) break;
                }
});

            page++;
            // MaximumRowCount is checked only after a whole page, so paging stops at the first
            // page that leaves rowCount at or above it.
            if (rowCount >= MaximumRowCount) break;
        }
    }

    /// <summary>
    /// The header row skips Id and RowNumber. A null result or null Headers writes nothing at all,
    /// not even the row break.
    /// </summary>
    protected void AddHeaderForReportQueryResults(ReportQueryResults reportQueryResults, TextWriter writer)
    {
        if (reportQueryResults?.Headers == null)
            return;

        foreach (var header in reportQueryResults.Headers)
        {
            if (header.Equals(nameof(UrlResource.Id), StringComparison.Ordinal) ||
                header.Equals(nameof(UrlResource.RowNumber), StringComparison.Ordinal)) continue;

            WriteString(writer, header);
        }

        StartNewRow(writer);
    }
}
