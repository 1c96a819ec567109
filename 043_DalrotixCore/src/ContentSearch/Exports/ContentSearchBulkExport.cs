/*
 * Writes a CSV with one row per successful internal HTML URL resource and one count column per
 * content search item. It can write straight to a TextWriter, or append page by page to a file
 * under the crawl's exports folder. Export reuses a file already at the generated path, so a new
 * one is built only when none exists. Both build paths first rebuild the content search items,
 * which supply the trailing header names and, through KeyHash, the lookup keys. URL resources are
 * read in pages of 10000, and each page's search data is fetched for just those URL hashes and
 * keyed by "UrlHash|KeyHash".
 */
using Dapper;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.ContentSearch.Queries;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System.Collections.Frozen;
using System.Globalization;

namespace Dalrotix.Core.ContentSearch.Exports;

/// <summary>
/// The cell, row, file, progress and MaximumRowCount helpers used below come from CsvExportBase.
/// </summary>
public class ContentSearchBulkExport : CsvExportBase
{
    public ContentSearchBulkExport(
        WebsiteAuditCrawl websiteAuditCrawl, 
        IProcessDatabaseSession databaseSession) 
        : base(websiteAuditCrawl, databaseSession)
    {
    }

    /// <summary>
    /// The path is returned whether or not anything was written; an existing file there is handed
    /// back as is, not rebuilt.
    /// </summary>
    public override string Export()
    {
        var filePath = GenerateExportFilePath(WebsiteAuditCrawl);

        if (!File.Exists(filePath))
        {
            WriteDataBuffered(filePath);
        }

        return filePath;
    }

    /// <summary>
    /// Static, so the path can be found from the crawl alone: the crawl's DataDirectoryPath plus
    /// "exports", combined with the crawl URL's host and the fixed name by
    /// GenerateFilePathWithHost.
    /// </summary>
    public static string GenerateExportFilePath(WebsiteAuditCrawl websiteAuditCrawl)
    {
        const string fileName = "content_all_search_data";
        var dataPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");

        return GenerateFilePathWithHost(dataPath, websiteAuditCrawl.Url, fileName);
    }

    /// <summary>
    /// Both in-memory variants run WriteData, which swallows every exception, so a failure yields
    /// whatever was written before it.
    /// </summary>
    public override string ExportToString() => WriteToString(WriteData);

    public override StreamReader ExportToStream() => WriteToStream(WriteData);

    private void WriteData(TextWriter writer)
    {
        try
        {
            Started?.Invoke();

            IncrementStep();
            // Progress starts at 1 of 100 before any query runs.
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
    /// Unlike WriteData this rethrows, so Export's caller sees a failure, and Finished is raised
    /// only after a complete build.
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
    /// Same layout as BuildExportBuffered, but into one caller-owned writer; a null or empty item
    /// list returns before the header, leaving the output empty.
    /// </summary>
    private void BuildExport(TextWriter writer)
    {
        try
        {
            var contentSearchItems = ContentSearcher.RebuildContentSearchItems(DatabaseSession, WebsiteAuditCrawl?.Settings);

            if (contentSearchItems is null || contentSearchItems.Count == 0)
            {
                return;
            }

            // Write header
            WriteString(writer, "URL");
            WriteString(writer, "Page Title");
            WriteString(writer, "Indexable Status");
            WriteString(writer, "Crawl Source");

            // One column per item in list order; each data row below walks the same list in the
            // same order, so cells stay under their headers.
            foreach (var contentSearchItem in contentSearchItems)
            {
                WriteString(writer, contentSearchItem.Name);
            }

            StartNewRow(writer);

            const int queryPageSize = 10000;

            var pageNumber = 1;
            // Starts at 2 to count the header row, and is incremented after each data row.
            var rowCount = 2;

            while (true)
            {
                // Pages are 1-based; the first empty page ends the export.
                var successfulInternalHtmlUrlResources = FetchSuccessfulInternalHtmlUrlResource(pageNumber, pageSize: queryPageSize);

                if (successfulInternalHtmlUrlResources.Count == 0)
                {
                    // Exit the loop if no more data is available for this page
                    break;
                }

                // Only this page's hashes are queried, so the lookup dictionary holds at most one
                // page of data.
                var extractedData = FetchSearchDataForUrlHashes(successfulInternalHtmlUrlResources.Select(u => u.UrlHash));

                foreach (var urlResource in successfulInternalHtmlUrlResources)
                {
                    // URL
                    WriteString(writer, urlResource.Url);

                    // Title
                    WriteString(writer, urlResource.Title);

                    // Indexable Status
                    WriteString(writer, urlResource.IndexableStatus?.ToString());

                    // Crawl Source
                    WriteString(writer, urlResource.CrawlSource.ToString());

                    foreach (var contentSearchItem in contentSearchItems)
                    {
                        // Built in the same format as the keys in FetchSearchDataForUrlHashes;
                        // e.g. UrlHash 42 and KeyHash 7 give "42|7".
                        var lookupKey = $"{urlResource.UrlHash}|{contentSearchItem.KeyHash}";

                        var contentSearchData = extractedData.TryGetValue(lookupKey, out var item) ? item : null;

                        // A URL with no stored data for an item gets 0; the invariant culture
                        // keeps the number independent of the current culture.
                        WriteString(writer, (contentSearchData?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
                    }

                    StartNewRow(writer);

                    // Checked after the row is written, so the row that brings rowCount to
                    // MaximumRowCount is the last one; the same check after the page then stops
                    // paging.
                    if (MaximumRowCount == rowCount)
                    {
                        break;
                    }

                    rowCount++;

                    var progress = 0M;

                    if (progress >= 98.0M)
                    {
                        continue;
                    }

                    Update?.Invoke((int)Math.Round(progress, 0));
                }

                if (MaximumRowCount == rowCount)
                {
                    break;
                }

                pageNumber++;
            }
        }   
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The header goes in its own WriteFile call, then each page in another. On any failure the
    /// partial file is deleted and the exception rethrown, so a later Export rebuilds it instead of
    /// returning a half-built file.
    /// </summary>
    private void BuildExportBuffered(string filePath)
    {
        try
        {
            var contentSearchItems = ContentSearcher.RebuildContentSearchItems(DatabaseSession, WebsiteAuditCrawl?.Settings);

            if (contentSearchItems is null || contentSearchItems.Count == 0)
            {
                return;
            }

            WriteFile(filePath, writer =>
            {
                WriteString(writer, "URL");
                WriteString(writer, "Page Title");
                WriteString(writer, "Indexable Status");
                WriteString(writer, "Crawl Source");
                foreach (var contentSearchItem in contentSearchItems)
                {
                    WriteString(writer, contentSearchItem.Name);
                }
                StartNewRow(writer);

            });

            const int queryPageSize = 10000;

            var pageNumber = 1;
            // Starts at 2 to count the header row, as in BuildExport.
            var rowNumber = 2;

            while (true)
            {
                var successfulInternalHtmlUrlResources = FetchSuccessfulInternalHtmlUrlResource(pageNumber, pageSize: queryPageSize);

                if (successfulInternalHtmlUrlResources.Count == 0)
                {
                    // Exit the loop if no more data is available for this page
                    break;
                }

                var extractedData = FetchSearchDataForUrlHashes(successfulInternalHtmlUrlResources.Select(u => u.UrlHash));

                // The limit break inside this lambda leaves only the row loop; the check after the
                // lambda stops paging.
                WriteFile(filePath, writer =>
                {
                    foreach (var urlResource in successfulInternalHtmlUrlResources)
                    {
                        // URL
                        WriteString(writer, urlResource.Url);

                        // Title
                        WriteString(writer, urlResource.Title);

                        // Indexable Status
                        WriteString(writer, urlResource.IndexableStatus?.ToString());

                        // Crawl Source
                        WriteString(writer, urlResource.CrawlSource.ToString());

                        // Content Analysis
                        foreach (var contentSearchItem in contentSearchItems)
                        {
                            var lookupKey = $"{urlResource.UrlHash}|{contentSearchItem.KeyHash}";

                            var contentSearchData = extractedData.TryGetValue(lookupKey, out var item) ? item : null;

                            WriteString(writer, (contentSearchData?.Count ?? 0).ToString(CultureInfo.InvariantCulture));
                        }
                        
                        StartNewRow(writer);

                        if (MaximumRowCount == rowNumber)
                        {
                            break;
                        }

                        rowNumber++;
                    }
                });

                var progress = 0M;
                if (progress >= 98.0M)
                {
                    // do nothing
                }
                else
                {
                    Update?.Invoke((int)Math.Round(progress, 0));
                }

                if (MaximumRowCount == rowNumber)
                {
                    break;
                }

                pageNumber++;
            }
        }
        catch (Exception)
        {
            // Removes whatever part of the file was already written before rethrowing.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            throw;
        }
    }

    /// <summary>
    /// Rows are grouped by (UrlHash, KeyHash) and the first of each group kept, so duplicate rows
    /// for one pair collapse to a single entry instead of making ToDictionary throw on a repeated
    /// key.
    /// </summary>
    private Dictionary<string, ContentSearch.ContentSearchData> FetchSearchDataForUrlHashes(IEnumerable<long> urlHashes)
    {
        return DatabaseSession
            .Query(new FetchContentSearchDataForUrlHashes(urlHashes))
            .GroupBy(c => (c.UrlHash, c.KeyHash))
            .ToDictionary(k => $"{k.Key.UrlHash}|{k.Key.KeyHash}", v => v.FirstOrDefault()!, StringComparer.Ordinal);
    }

    /// <summary>
    /// AsList materialises the page so its Count can be tested for the end of paging.
    /// </summary>
    private List<UrlResource> FetchSuccessfulInternalHtmlUrlResource(int pageNumber, int pageSize)
    {
        return DatabaseSession
            .Query(new FetchSuccessfulInternalHtmlUrlResource(pageNumber, pageSize))
            .AsList();
    }
}
