/*
 * Writes a crawl's content extraction results as CSV to a file, a string or a stream, and all
 * three go through the same WriteData routine. BuildExport first reads the aggregated extraction
 * keys and keeps only those that can be given a column header from the crawl's configured
 * extraction items. A one-row query then supplies the total count and the header list. Rows are
 * fetched in pages of 25000 until a page comes back empty or the row counter reaches
 * MaximumRowCount. Progress is reported through Update from 1 to 100, and the Started and Finished
 * events surround the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions.Collections;
using System.IO;

namespace Dalrotix.Core.ContentExtraction.Exports;

/// <summary>
/// The CSV export uses the crawl and database session passed to the CsvExportBase constructor,
/// together with query settings that are handed unchanged to the count query and to every page
/// query.
/// </summary>
public class ContentExtractionExport : CsvExportBase
{
    private readonly ContentExtractionQuerySettings _querySettings;

    public ContentExtractionExport(ContentExtractionQuerySettings querySettings, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(
        websiteAuditCrawl, databaseSession)
    {
        _querySettings = querySettings;
    }

    public override string Export()
    {
        var filepath = GenerateExportFilePath(WebsiteAuditCrawl, true);
        // Passing true for filtered gives each file export a timestamped name.
        this.WriteFile(filepath, WriteData);
        return filepath;
    }

    public static string GenerateExportFilePath(WebsiteAuditCrawl websiteAuditCrawl, bool filtered = false)
    {
        var directoryPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports");
        // When filtered is false, the null adds nothing and the name is plain
        // "content_extraction_data". When it is true, "_filtered_" and a 14-digit local timestamp
        // are added, so filtered exports made in different seconds get different names.
        var filename = $"content_extraction_data" + (filtered ? $"_filtered_{DateTime.Now:yyyyMMddHHmmss}" : null);
        return GenerateFilePathWithHost(directoryPath, websiteAuditCrawl.Url, filename);
    }

    public override string ExportToString()
    {
        // Uses the same WriteData as Export, so the string and stream forms hold the same content
        // and raise the same events.
        return WriteToString(WriteData);
    }

    public override StreamReader ExportToStream()
    {
        return WriteToStream(WriteData);
    }

    /// <summary>
    /// Any exception is passed on, so a failed export ends without Finished being raised.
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
            // Get the keys with their Max Items to get number of columns.
            var keys = DatabaseSession.Query(
                new ContentExtractionDataAggregateQuery()
            );

            var config = WebsiteAuditCrawl.Settings.ContentExtractionItems;

            foreach (var item in config)
            {
                // The hashes must exist before the matching loop below, which compares
                // GeneratedKeyHash with each aggregate result's KeyHash.
                item.GenerateKeyHash();
            }
            foreach (var result in keys)
            {
	            // If several configured items share a hash, only the first one supplies the
	            // header, format and operation.
	            var item = config
	                       .FirstOrDefault(c => c.GeneratedKeyHash == result.KeyHash);

	            if (item is not null)
	            {
		            result.ColumnHeader = item.Name;
		            result.Format = item.Format;
		            result.Operation = item.Operation;
	            }
            }

            // Removes every key whose ColumnHeader is null or empty, for example one matched to an
            // item with an empty Name, so the data queries only receive named columns.
            keys.RemoveAll(e => string.IsNullOrEmpty(e.ColumnHeader));

			// Page 1 with a page size of 1 fetches a single row, and only Total and Headers are
			// used from the result.
			var totalResults = DatabaseSession.Query(
	            new ContentExtractionQuery(this.WebsiteAuditCrawl, keys, _querySettings, 1, 1)
            );
			// A zero total writes one message cell in place of the header and rows.
			if (totalResults.Total == 0)
			{
				CsvExportBase.WriteString(writer, "No data available for this export.");
				this.Update?.Invoke(100);
				Finished?.Invoke();
				return;
            }


            var pageSize = 25000;
            this.Update?.Invoke(1);
            // Blocks the calling thread for one second between the progress reports of 1 and 4.
            Task.Delay(1000).Wait();
            this.Update?.Invoke(4);

            // Build header of the CSV file
            AddHeaderForReportQueryResults(totalResults, writer);

            // numRows starts at 2 rather than 0, so it reaches MaximumRowCount after
            // MaximumRowCount minus 2 data rows. For example, with a limit of 10 the export stops
            // after 8 rows.
            var numRows = 2;
            var currentPage = 1;
            // This counter is used only for progress, and it is increased before the row is
            // written.
            var rowWithBufferCount = 2;
            do
            {
                var thisPageSize = pageSize;
                var rows = DatabaseSession.Query(
                    new ContentExtractionQuery(this.WebsiteAuditCrawl, keys, _querySettings, currentPage, thisPageSize)
                );
                currentPage++;
                // An empty page is the normal end of the loop when the data holds fewer rows than
                // the limit allows.
                if (!rows.Items.HasItems())
                {
                    break;
                }

                //loop through the rows
                foreach (var row in rows.Items)
                {
                    rowWithBufferCount++;
                    // This break leaves only the current page's row loop, and the do-while still
                    // requests the next page.
                    if (row is not IDictionary<string, object> rowDict)
                    {
                        break;
                    }

                    foreach (var key in rowDict.Keys)
                    {
                        // The same three columns are skipped in AddHeaderForReportQueryResults, so
                        // header cells and value cells stay in step, as long as each row
                        // dictionary lists its keys in the same order as Headers.
                        if (String.Equals(key, "Id", StringComparison.Ordinal) ||
                            String.Equals(key, "UrlHash", StringComparison.Ordinal) ||
                            String.Equals(key, "RowNumber", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        var value = rowDict[key];

                        if (string.Equals(key, "Name", StringComparison.Ordinal))
                        {
                            // Special handling for the Name column
                            var name = value.ToString().Replace("@", string.Empty);
                            CsvExportBase.WriteString(writer, name);
                        }
                        else
                        {
                            // Normal handling for all other columns
                            var header = keys.FirstOrDefault(c => String.Equals(c.ColumnHeader, key, StringComparison.Ordinal));
                            if (header is null)
                            {
                                CsvExportBase.WriteValue(writer, value);
                            }
                            else
                            {
	                            var stringValue = value.ToString();
                                // Missing values are stored as "Not Set" and written as "Not
                                // Found". Check columns hold 1 on a match, and anything else
                                // counts as not found.
                                switch (header.Operation)
                                {
		                            case ContentExtractionOperation.Check:
			                            if (String.Equals(stringValue, "1", StringComparison.Ordinal))
			                            {
				                            CsvExportBase.WriteValue(writer, value);
                                        }
			                            else
			                            {
				                            CsvExportBase.WriteString(writer, "Not Found");
			                            }

			                            break;
		                            default:
			                            if (String.Equals(stringValue, "Not Set", StringComparison.Ordinal))
			                            {
				                            CsvExportBase.WriteString(writer, "Not Found");
			                            }
			                            else
			                            {
				                            CsvExportBase.WriteValue(writer, value);
			                            }

			                            break;
		                            }

                            }

                        }
                    }
                    // Ends the CSV record after every column of the row that was not skipped.
                    CsvExportBase.StartNewRow(writer);
                    numRows++;

                    var percentage = 0m;
                    if (rowWithBufferCount > 2)
                    {
                        // Number of rows is plus 2 is to account for the row numbering that starts from 1 and the header row.
                        percentage = (decimal)rowWithBufferCount / totalResults.Total * 100;
                    }
                    // Values of 98 and above are not reported here, because the final 100 is sent
                    // only after the loop ends.
                    if (percentage < 98)
                    {
                        this.Update?.Invoke((int) Math.Round(percentage, 0));
                    }

                    // This break ends the current page, and the do-while condition then sees the
                    // same count and stops fetching pages.
                    if (numRows == MaximumRowCount)
                    {
                        break;
                    }
                }
            } while(numRows != MaximumRowCount);

            if (numRows == 0)
            {
                CsvExportBase.WriteValue(writer, "No data available for this export.");
            }
            this.Update?.Invoke(100);
            Finished?.Invoke();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Used by certain exports that want to output a header row from a Report Query Results object.
    /// </summary>
    protected void AddHeaderForReportQueryResults(ContentExtractionQueryResults reportQueryResults, TextWriter writer)
    {
        // When the results or their headers are null, nothing is written, not even the row break.
        if (reportQueryResults?.Headers == null)
        {
            return;
        }
        foreach (var header in reportQueryResults.Headers)
        {
            if (header.Equals("Id", StringComparison.Ordinal) ||
                header.Equals("UrlHash", StringComparison.Ordinal) ||
                header.Equals("RowNumber", StringComparison.Ordinal))
            {
                continue;
            }

            CsvExportBase.WriteString(writer, header);
        }

        CsvExportBase.StartNewRow(writer);
    }


}
