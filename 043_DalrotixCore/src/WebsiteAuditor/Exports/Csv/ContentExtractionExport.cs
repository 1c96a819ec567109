/*
 * Writes a CSV of content-extraction results with one row per URL returned by the
 * successful-internal-HTML query: four fixed columns, then columns for each configured extraction
 * item. Each item gets as many columns as the largest number of values stored for its key hash on
 * any page, according to a database query. URLs are read in pages of 1000, and the extracted
 * values for each page are loaded in one query and grouped by URL hash and key hash. Export writes
 * to a file and reuses it if it already exists, while ExportToString and ExportToStream run the
 * same writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

public class ContentExtractionExport : CsvExportBase
{
    public ContentExtractionExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
        : base(websiteAuditCrawl, databaseSession)
    {
    }

    public override string Export()
    {
        var filePath = GenerateExportFilePath(WebsiteAuditCrawl);
        // An existing export file is returned as it is, without being rebuilt.
        if (!File.Exists(filePath))
        {
            try
            {
                WriteFile(filePath, WriteData);
            }
            catch
            {
                // The partial file is deleted because Export skips any file that already exists
                // and would otherwise return an incomplete export later.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                throw;
            }
        }

        return filePath;
    }

    public static string GenerateExportFilePath(WebsiteAuditCrawl websiteAuditCrawl)
    {
        const string dataDirectory = "content_extraction_data";
        var basePath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");

        // The path sits under the crawl's data directory in "exports", with the crawl URL and the
        // fixed name passed to the base helper.
        return GenerateFilePathWithHost(basePath, websiteAuditCrawl.Url, dataDirectory);
    }

    public override string ExportToString() => WriteToString(WriteData);

    public override StreamReader ExportToStream() => WriteToStream(WriteData);

    /// <summary>
    /// Exceptions propagate, so Finished is not raised when anything before it throws.
    /// </summary>
    private void WriteData(TextWriter writer)
    {
        try
        {
            Started?.Invoke();
            IncrementStep();

            SendMessage("Building Content Extraction Data Export", 1, 100);
            BuildExport(writer);

            Update?.Invoke(100);
            Finished?.Invoke();
        }
        catch
        {
            throw;
        }
    }

    private void BuildExport(TextWriter writer)
    {
        try
        {
            var items = WebsiteAuditCrawl?.Settings?.ContentExtractionItems;

            // With no configured items nothing is written at all, not even the header.
            if (items == null || items.Count == 0)
            {
                return;
            }

            foreach (var item in items)
            {
                // Hashes are generated first because both the header loop and the row loop match
                // items by GeneratedKeyHash.
                item.GenerateKeyHash();
            }

            var maxItemsPerDistinctKeyHash = DatabaseSession.Query(
                new MaxExtractedItemsPerKeyHashQuery(WebsiteAuditCrawl));

            // No extracted values in the database also leaves the output empty.
            if (maxItemsPerDistinctKeyHash.Count == 0)
            {
                return;
            }

            var maxByKeyHash = maxItemsPerDistinctKeyHash.ToDictionary(k => k.KeyHash);

            WriteString(writer, "URL");
            WriteString(writer, "Page Title");
            WriteString(writer, "Indexable Status");
            WriteString(writer, "Crawl Source");

            // Items whose hash is missing from the query results get no columns, and the row loop
            // repeats this check so cells stay aligned with headers; an item "Price" with a
            // maximum of 3 gives "Price 1", "Price 2" and "Price 3".
            foreach (var item in items)
            {
                if (maxByKeyHash.ContainsKey(item.GeneratedKeyHash))
                {
                    var max = maxByKeyHash[item.GeneratedKeyHash].Max;
                    if (max == 1)
                    {
                        WriteString(writer, item.Name);
                    }
                    else
                    {
                        for (int i = 1; i <= max; i++)
                        {
                            WriteString(writer, $"{item.Name} {i}");
                        }
                    }
                }
            }

            StartNewRow(writer);

            const int pageSize = 1000;
            
            var pageNumber = 1;
            // Starts at 2 because the header is row 1, and counts the data row just written.
            var rowCount = 2;

            // The loop ends when a page returns no URLs or when the row limit is reached.
            while (true)
            {
                var urls = FetchSuccessfulInternalHtmlUrlResource(pageNumber, pageSize);

                if (urls.Count == 0)
                {
                    break;
                }

                var extractedData = FetchExtractedDataForUrlHashes(urls.Select(u => u.UrlHash));

                foreach (var url in urls)
                {
                    WriteString(writer, url.Url);
                    WriteString(writer, url.Title);
                    WriteString(writer, url.IndexableStatus?.ToString());
                    WriteString(writer, url.CrawlSource.ToString());

                    foreach (var item in items)
                    {
                        if (maxByKeyHash.ContainsKey(item.GeneratedKeyHash))
                        {
                            var max = maxByKeyHash[item.GeneratedKeyHash].Max;
                            var key = $"{url.UrlHash}|{item.GeneratedKeyHash}";
                            // A URL with no values for an item gets an empty list, so its cells
                            // are still written and later columns do not shift.
                            var items2 = extractedData.TryGetValue(key, out var v) ? v : new List<ContentExtractionData>();

                            // Cells are padded to the item's maximum; with a maximum of 3 and one
                            // stored value, the value is followed by two null cells.
                            for (int i = 0; i < max; i++)
                            {
                                var crawl = i < items2.Count ? items2[i] : null;

                                WriteString(writer, crawl?.Value.ToString());
                            }
                        }
                    }

                    StartNewRow(writer);

                    // The first data row is counted as 2, so a MaximumRowCount of 2 stops after
                    // one data row; a limit below 2 never matches and does not stop the export.
                    if (MaximumRowCount == rowCount)
                    {
                        return;
                    }

                    rowCount++;
                   
                    var progress = (decimal)0;
                    
                    if (progress < 98)
                    {
                        Update?.Invoke((int)Math.Round(progress, 0));
                    }
                }

                if (MaximumRowCount == rowCount)
                {
                    return;
                }

                pageNumber++;
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Keys use the same "urlHash|keyHash" format as the lookup in the row loop, and each list
    /// keeps the query's order, so index i picks the i-th stored value.
    /// </summary>
    private Dictionary<string, List<ContentExtractionData>> FetchExtractedDataForUrlHashes(IEnumerable<long> urlHashes) =>
        DatabaseSession
            .Query(new FetchContentExtractionDataForUrlHashes(urlHashes))
            .GroupBy(c => new { c.UrlHash, c.KeyHash })
            .ToDictionary(
                k => $"{k.Key.UrlHash}|{k.Key.KeyHash}",
                v => v.ToList(),
                StringComparer.Ordinal);
    
    private List<UrlResource> FetchSuccessfulInternalHtmlUrlResource(int pageNumber, int pageSize) =>
        DatabaseSession.Query(new FetchSuccessfulInternalHtmlUrlResource(pageNumber, pageSize)).AsList();
}
