/*
 * Writes the JavaScript snippet results as CSV. The stored snippet summaries are first matched to
 * the crawl's extraction snippets, and a one-row query supplies the total and the column headers.
 * Rows are then read in pages of 25,000 until a page comes back empty, MaximumRowCount rows are
 * written, or cancellation is requested. One WriteData routine serves the file, string and stream
 * outputs, reporting progress through SendMessage and Update and failures through Errored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.JavaScriptSnippets.Queries;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.JavaScriptSnippets.Exports;

/// <summary>
/// CSV export of the JavaScript snippet results view, with the columns, filters and sort of the
/// query settings, paged through <see cref="JavaScriptSnippetQuery"/>.
/// </summary>
public class JavaScriptSnippetExport : CsvExportBase
{
    private readonly JavaScriptSnippetQuerySettings _querySettings;

    public JavaScriptSnippetExport(JavaScriptSnippetQuerySettings querySettings, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(
        websiteAuditCrawl, databaseSession)
    {
        _querySettings = querySettings;
    }

    public override string Export()
    {
        // Passing true stamps the name with the time, so each filtered export gets its own file.
        var filepath = GenerateExportFilePath(WebsiteAuditCrawl, true);
        this.WriteFile(filepath, WriteData);
        return filepath;
    }

    public static string GenerateExportFilePath(WebsiteAuditCrawl websiteAuditCrawl, bool filtered = false)
    {
        var directoryPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");
        // Unfiltered, the name is just javascript_snippet_data; filtered, it gains _filtered_ plus
        // the local time as yyyyMMddHHmmss.
        var filename = "javascript_snippet_data" + (filtered ? $"_filtered_{DateTime.Now:yyyyMMddHHmmss}" : null);
        return GenerateFilePathWithHost(directoryPath, websiteAuditCrawl.Url, filename);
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
        // Any exception goes to Errored, so the caller learns of a failure only through that
        // event, never as a thrown exception.
        try
        {
            IncrementStep();
            SendMessage("Building JavaScript Snippet Data Export", 1, 100);
            BuildExport(writer);
            // Within the row loop progress reaches at most 98, so 100 is sent only once the whole
            // export is built.
            Update?.Invoke(100);
        }
        catch (Exception ex)
        {
            Errored?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// The snippet summaries stored in the audit, with header and column names taken from the
    /// extraction snippets of the crawl settings; summaries without a matching snippet are dropped.
    /// </summary>
    private List<JavaScriptSnippetSummary> GetMatchedSnippets()
    {
        var summaries = DatabaseSession.Query(new JavaScriptSnippetDataAggregateQuery());
        var items = WebsiteAuditCrawl.Settings.JavaScriptSnippetItems ?? new List<JavaScriptSnippetItem>();

        foreach (var item in items)
        {
            // Hashes are generated first so GetKeyHash below can be compared with each summary's
            // KeyHash.
            item.GenerateKeyHash();
        }

        foreach (var summary in summaries)
        {
            var item = items.FirstOrDefault(c => c.GetKeyHash() == summary.KeyHash);
            // Only extraction snippets get a header; a summary matching another type, or no item,
            // keeps an empty header and is removed below.
            if (item != null && item.SnippetType == JavaScriptSnippetType.Extraction)
            {
                summary.ColumnHeader = item.Name;
                summary.ColumnNames = item.ColumnNames;
            }
        }

        summaries.RemoveAll(e => string.IsNullOrEmpty(e.ColumnHeader));
        return summaries;
    }

    private void BuildExport(TextWriter writer)
    {
        var snippets = GetMatchedSnippets();

        // A one-row query gives the total and the headers.
        var totalResults = DatabaseSession.Query(new JavaScriptSnippetQuery(WebsiteAuditCrawl, snippets, _querySettings, 1, 1));
        // With no matched snippets or a zero total, one explanatory cell is written instead of
        // headers.
        if (snippets.Count == 0 || totalResults == null || totalResults.Total == 0)
        {
            CsvExportBase.WriteString(writer, "No data available for this export.");
            return;
        }

        if (!string.IsNullOrEmpty(totalResults.Error))
        {
            Errored?.Invoke(totalResults.Error);
            return;
        }

        foreach (var header in totalResults.Headers ?? Enumerable.Empty<string>())
        {
            // Id and RowNumber are left out of the header row, as they are from each data row.
            if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                continue;

            CsvExportBase.WriteString(writer, header);
        }

        CsvExportBase.StartNewRow(writer);

        const int pageSize = 25000;
        var numRows = 0;
        var currentPage = 1;
        while (numRows < MaximumRowCount && !HasCancellationBeenRequested())
        {
            var rows = DatabaseSession.Query(new JavaScriptSnippetQuery(WebsiteAuditCrawl, snippets, _querySettings, currentPage, pageSize));
            // Pages are 1-based and the counter advances before the empty check; a null or empty
            // page ends the export.
            currentPage++;
            if (rows == null || !rows.Items.HasItems())
                break;

            foreach (var row in rows.Items)
            {
                if (row is not IDictionary<string, object> rowDict)
                    continue;

                foreach (var key in rowDict.Keys)
                {
                    if (string.Equals(key, "Id", StringComparison.Ordinal) ||
                        string.Equals(key, "UrlHash", StringComparison.Ordinal) ||
                        string.Equals(key, "RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    CsvExportBase.WriteValue(writer, rowDict[key]);
                }

                CsvExportBase.StartNewRow(writer);
                numRows++;

                // For example, 5,000 rows of a 20,000 total gives 25; percentages from 98 up are
                // not sent here.
                var percentage = (decimal)numRows / totalResults.Total * 100;
                if (percentage < 98)
                    Update?.Invoke((int)Math.Round(percentage, 0));

                // Stops mid-page at MaximumRowCount; the outer loop condition then ends paging.
                if (numRows >= MaximumRowCount)
                    break;
            }
        }
    }
}
