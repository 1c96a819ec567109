/*
 * Exports the results of a content search query, shaped by the given query settings, as CSV,
 * either to a TextWriter or page by page into a file under the crawl's exports folder. Export
 * deletes any existing file and always rebuilds it. Each build first runs the query for a single
 * row to learn the total and the headers; with no rows or no search items it writes one message
 * line instead. Rows arrive as dictionaries in pages of 25000. Id, UrlHash and RowNumber are
 * dropped from both header and rows so cells stay aligned, Name values lose '@', and "Not Set"
 * becomes 0.
 */
using System.Collections;
using Dapper;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.ContentSearch.Exports;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using WebsiteAuditor;

public class ContentSearchExport : CsvExportBase
{
    /// <summary>
    /// Passed into every ContentSearchQuery, so the single-row probe and all data pages use the
    /// same settings.
    /// </summary>
    private readonly ContentSearchQuerySettings _querySettings;


    public ContentSearchExport(
        ContentSearchQuerySettings querySettings,
        WebsiteAuditCrawl websiteAuditCrawl,
        IProcessDatabaseSession databaseSession)
        : base(websiteAuditCrawl, databaseSession)
    {
        _querySettings = querySettings;
    }

    /// <summary>
    /// A previous file is removed first, so the returned path holds output from this run rather
    /// than a reused export.
    /// </summary>
    public override string Export()
    {
        var filePath = GenerateExportFilePath(WebsiteAuditCrawl);

        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        Task.Delay(250).Wait();

        WriteDataBuffered(filePath);

        return filePath;
    }
    /// <summary>
    /// Same folder rule as the bulk export, with its own file name so the two exports do not share
    /// a file.
    /// </summary>
    public static string GenerateExportFilePath(WebsiteAuditCrawl websiteAuditCrawl)
    {
        const string fileName = "content_search_data";
        var dataPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");

        return GenerateFilePathWithHost(dataPath, websiteAuditCrawl.Url, fileName);
    }

    /// <summary>
    /// Both in-memory variants run WriteData, which swallows exceptions, so a failure returns
    /// partial output.
    /// </summary>
    public override string ExportToString() => WriteToString(WriteData);

    public override StreamReader ExportToStream() => WriteToStream(WriteData);

    private void WriteData(TextWriter writer)
    {
        try
        {
            Started?.Invoke();

            IncrementStep();
            SendMessage("Building Content Search Data Export", processed: 1, total: 100);
            BuildExport(writer);

            // Set Progress to 100 no matter what
            Update?.Invoke(100);

            Finished?.Invoke();

        }
        catch
        {
        }
    }

    /// <summary>
    /// Rethrows, so Export fails instead of returning a path after an error.
    /// </summary>
    private void WriteDataBuffered(string filePath)
    {
        try
        {
            Started?.Invoke();

            IncrementStep();
            SendMessage("Building Content Search Data Export", processed: 1, total: 100);
            BuildExportBuffered(filePath);

            // Set Progress to 100 no matter what
            Update?.Invoke(100);

            Finished?.Invoke();

        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Errors are swallowed here, so a failing query leaves the writer with the rows written so
    /// far.
    /// </summary>
    private void BuildExport(TextWriter writer)
    {
        try
        {
            var contentSearchItems = ContentSearcher.RebuildContentSearchItems(DatabaseSession, WebsiteAuditCrawl.Settings);

            // A page of size 1 is enough to read Total and Headers; Total later scales the
            // progress percentage.
            var initialResult = DatabaseSession.Query(new ContentSearchQuery(WebsiteAuditCrawl, contentSearchItems, _querySettings, 1, 1));

            // No rows or no search items give a single message cell and no header.
            if (initialResult.Total == 0 
                || contentSearchItems == null 
                || contentSearchItems.Count == 0)
            {
                WriteString(writer, "No data available for this export.");
                Update?.Invoke(100);
                Finished?.Invoke();
                return;
            }
            
            const int queryPageSize = 25000;

            Update?.Invoke(1);
            Task.Delay(1000).Wait();
            Update?.Invoke(4);

            // The header comes from the probe result so its columns follow the same order as the
            // data rows.
            AddHeaderForReportQueryResults(initialResult, writer);

            var count = 2;
            var pageNumber = 1;
            var rowNumber = 2;

            do
            {
                var result = DatabaseSession.Query(new ContentSearchQuery(WebsiteAuditCrawl, contentSearchItems, _querySettings, pageNumber, queryPageSize));

                // Advanced before the empty check, so each pass of the loop asks for the following
                // page.
                pageNumber++;

                if (result.Items.HasItems() == false)
                {
                    break;
                }

                foreach (var item in result.Items)
                {
                    rowNumber++;
                    // A non-dictionary item abandons the rest of this page; the loop condition
                    // then moves on to the next page.
                    if (item is not IDictionary<string, object> dict)
                    {
                        break;
                    }

                    // Cells follow the dictionary's key order, which must match the header order;
                    // the same three keys are skipped here and in AddHeaderForReportQueryResults.
                    foreach (var key in dict.Keys)
                    {
                        if (key is "Id" or "UrlHash" or "RowNumber")
                        {
                            continue;
                        }

                        var dictValue = dict[key];

                        if (string.Equals(key, "Name", StringComparison.Ordinal))
                        {
                            // e.g. a Name of "@home" is written as "home".
                            var value = dictValue?.ToString()?.Replace("@", string.Empty);
                            WriteString(writer, value);
                        }
                        else if (string.Equals(dictValue?.ToString(), "Not Set", StringComparison.Ordinal))
                        {
                            // "Not Set" values are written as the number 0, keeping the column
                            // numeric.
                            WriteValue(writer, 0);
                        }
                        else
                        {
                            WriteValue(writer, dictValue);
                        }
                    }

                    StartNewRow(writer);

                    count++;

                    var progress = 0M;

                    if (rowNumber > 2)
                    {
                        // e.g. rowNumber 500 with a Total of 1000 gives 50; values of 98 or more
                        // are not reported, so only the final Update shows completion.
                        progress = ((decimal)rowNumber / (decimal)initialResult.Total) * 100M;
                    }

                    if (progress < 98.0M)
                    {
                        Update?.Invoke((int)Math.Round(progress, 0));
                    }

                    // count starts at 2 like the row counters; reaching MaximumRowCount ends this
                    // page, and the loop condition then stops paging.
                    if (count == MaximumRowCount)
                    {
                        break;
                    }
                }
            } while (count != MaximumRowCount);

            if (count == 0)
            {
                WriteValue(writer, "No data available for this export.");
            }

            Update?.Invoke(100);
            Finished?.Invoke();
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// The header and each page go through separate WriteFile calls; failures are rethrown without
    /// removing the file, and Export has already cleared any older one.
    /// </summary>
    private void BuildExportBuffered(string filePath)
    {
        try
        {
            var contentSearchItems = ContentSearcher.RebuildContentSearchItems(DatabaseSession, WebsiteAuditCrawl.Settings);

            var initialResult = DatabaseSession.Query(new ContentSearchQuery(WebsiteAuditCrawl, contentSearchItems, _querySettings, 1, 1));

            if (initialResult.Total == 0
                || contentSearchItems == null
                || contentSearchItems.Count == 0)
            {
                // Writes only the message, so the file exists and Export's returned path points at
                // it.
                WriteFile(filePath, writer =>
                {
                    WriteString(writer, "No data available for this export.");
                });
                return;
            }

            const int queryPageSize = 25000;

            Update?.Invoke(1);
            Task.Delay(1000).Wait();
            Update?.Invoke(4);

            WriteFile(filePath, writer => { AddHeaderForReportQueryResults(initialResult, writer); });

            var rowNumber = 2;
            var pageNumber = 1;

            var count = 2;

            do
            {
                var result = DatabaseSession.Query(new ContentSearchQuery(WebsiteAuditCrawl, contentSearchItems, _querySettings, pageNumber, queryPageSize));

                pageNumber++;

                if (result.Items.HasItems() == false)
                {
                    break;
                }

                WriteFile(filePath, writer =>
                {
                    foreach (var item in result.Items)
                    {
                        count++;

                        if (item is not IDictionary<string, object> dict)
                        {
                            break;
                        }

                        foreach (var key in dict.Keys)
                        {
                            if (key is "Id" or "UrlHash" or "RowNumber")
                            {
                                continue;
                            }

                            var dictValue = dict[key];

                            if (string.Equals(key, "Name", StringComparison.Ordinal))
                            {
                                var value = dictValue?.ToString()?.Replace("@", string.Empty);
                                WriteString(writer, value);
                            }
                            else if (string.Equals(dictValue?.ToString(), "Not Set", StringComparison.Ordinal))
                            {
                                WriteValue(writer, 0);
                            }
                            else
                            {
                                WriteValue(writer, dictValue);
                            }
                        }

                        StartNewRow(writer);

                        rowNumber++;

                        if (rowNumber == 1048570)
                        {
                            break;
                        }
                    }
                });

                var progress = 0M;

                // Progress is reported once per page here; e.g. count 12502 with a Total of 25000
                // gives about 50.
                if (count > 2)
                {
                    progress = ((decimal)count / (decimal)initialResult.Total) * 100M;
                }

                if (progress >= 98.0M)
                {
                    // do nothing
                }
                else
                {
                    Update?.Invoke((int)Math.Round(progress, 0));
                }
            } while (rowNumber != MaximumRowCount);

            if (rowNumber == 0)
            {
                WriteFile(filePath, writer => { WriteValue(writer, "No data available for this export."); });
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Header cells are written in query order, leaving out Id, UrlHash and RowNumber.
    /// </summary>
    protected void AddHeaderForReportQueryResults(ContentSearchQueryResults reportQueryResults, TextWriter writer)
    {
        // Null results or headers write nothing, not even a row break.
        if (reportQueryResults?.Headers is null)
        {
            return;
        }

        foreach (var header in reportQueryResults.Headers)
        {
            // UrlHash is left out as well, matching the data rows that drop that column.
            if (header.Equals("Id", StringComparison.Ordinal)
                || header.Equals("UrlHash", StringComparison.Ordinal)
                || header.Equals("RowNumber", StringComparison.Ordinal))
            {
                continue;
            }

            WriteString(writer, header);
        }

        // Ends the header row so the first data row starts on its own line.
        StartNewRow(writer);
    }
}
