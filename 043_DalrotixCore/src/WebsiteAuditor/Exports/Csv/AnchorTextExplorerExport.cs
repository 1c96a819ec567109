/*
 * Writes the anchor text query results for a crawl as CSV, either to a named export file or to a
 * string or stream through the base class helpers. A one-row query first reads the total and the
 * headers. The rows are then fetched in pages of 10,000 until a page comes back empty or the row
 * cap is reached. Columns Id, RowNumber and UrlHash are dropped from each row, and
 * NonDescriptiveText values of "Not Set" are written as "No". Progress goes out through Started,
 * Update and Finished, and 100 is sent only once the data is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class AnchorTextExplorerExport<T> : CsvExportBase
    {
        /// <summary>
        /// Export settings whose Name, HintId and Filtered flag decide the output file name.
        /// </summary>
        private readonly ExporterSettings<T> _settings;
        /// <summary>
        /// Query settings reused unchanged for the count query and for every page query.
        /// </summary>
        private readonly AnchorTextQuerySettings _anchorTextQuerySettings;
        
        public AnchorTextExplorerExport(
            ExporterSettings<T> settings,
            AnchorTextQuerySettings linkQuerySettings,
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession) : base(websiteAuditCrawl, databaseSession)
        {
            _settings = settings;
            _anchorTextQuerySettings = linkQuerySettings;
        }

        public override string Export()
        {
            // Example: Name "Anchors" with no HintId gives "Anchors_<timestamp>". With a HintId
            // and Filtered set it gives "Anchors_filtered_<timestamp>". With a HintId and Filtered
            // not set it is just "Anchors". An empty Name leaves only the timestamp.
            var dateTimeAsFilenameString = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (_settings.Name.IsNotNullOrEmpty())
            {
                if (_settings.HintId.IsNullOrWhiteSpace())
                {
                    dateTimeAsFilenameString = _settings.Name + "_" + dateTimeAsFilenameString;
                }
                else if (_settings.Filtered)
                {
                    dateTimeAsFilenameString = $"{_settings.Name}_filtered_{DateTime.Now:yyyyMMddHHmmss}";
                }
                else
                {
                    dateTimeAsFilenameString = _settings.Name;
                }
            }
            var filePath = GenerateReportExportFilePath(WebsiteAuditCrawl, dateTimeAsFilenameString);

            // When the name carries no timestamp the same path can already exist. The existing
            // file is then returned as it is, with no query run and no progress events raised.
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
        /// Writes the header and rows to the given writer in one pass. ExportToString and
        /// ExportToStream both use it, while Export uses WriteDataBuffered instead.
        /// </summary>
        private void WriteData(TextWriter writer)
        {
            this.Started?.Invoke();
            
            // Page 1 with size 1 is used only for its Total and Headers. The paging loop reads the
            // rows again starting from page 1.
            var initialResult = DatabaseSession.Query(new AnchorTextQuery(_anchorTextQuerySettings, 1, 1));

            // With nothing to export, a single message cell is written and progress jumps to 100,
            // so no header row appears.
            if (initialResult.Total == 0)
            {
                WriteString(writer, "No data available for this export.", true);
                this.Update?.Invoke(100);
                this.Finished?.Invoke();
                return;
            }

            var pageSize = 10_000;
            
            this.Update?.Invoke(1);
    
            // Blocks the calling thread for one second between the 1 and 4 progress updates.
            Task.Delay(1000).Wait();
            this.Update?.Invoke(4);
            
            this.AddHeaderForReportQueryResults(_anchorTextQuerySettings, initialResult, writer);

            // count and rowNumber both start at 2 rather than 0. The cap check therefore stops
            // after MaximumRowCount minus 2 data rows, and the progress ratio runs two rows ahead.
            var count = 2;
            var pageIndex = 1;
            var rowNumber = 2;
            
            // Each page of Link results
            do
            {
                var currentPageSize = pageSize;
                var result = DatabaseSession.Query(new AnchorTextQuery(_anchorTextQuerySettings, pageIndex, currentPageSize));
                // pageIndex is advanced before the empty check, so each pass asks for the next
                // page. An empty page ends the loop even if the cap has not been reached.
                pageIndex++;

                if (!result.Items.HasItems())
                {
                    break;
                }

                foreach (var item in result.Items)
                {
                    rowNumber++;

                    // A row that is not a dictionary ends only the current page, and the loop
                    // moves on to the next page.
                    if (!(item is IDictionary<string, object> dic))
                    {
                        break;
                    }

                    foreach (var key in dic.Keys)
                    {
                        var value = dic[key];

                        // These three keys are left out of every row. The remaining values are
                        // written in the dictionary's key order.
                        if (string.Equals(key, "Id", StringComparison.Ordinal) || string.Equals(key, "RowNumber", StringComparison.Ordinal) || string.Equals(key, "UrlHash", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        if (string.Equals(key, "NonDescriptiveText", StringComparison.Ordinal))
                        {
                            // Example: "not set" in any letter case becomes "No". Any other value,
                            // such as "Yes", is written as its ToString() text.
                            value = string.Equals("Not Set", value.ToString(), StringComparison.OrdinalIgnoreCase) ? "No" : value.ToString();
                        }
                        
                        WriteValue(writer, value);
                    }

                    StartNewRow(writer);
                    
                    count++;

                    var progress = 0m;
                    if (rowNumber > 2)
                    {
                        // Example: with a Total of 50, the first row raises rowNumber to 3 and
                        // gives 3 / 50 * 100 = 6 percent.
                        progress = ((decimal)rowNumber / initialResult.Total) * 100;
                    }

                    // Values of 98 and above are held back, so only the final Update(100) reports
                    // completion.
                    if (progress < 98)
                    {
                        this.Update?.Invoke((int)Math.Round(progress, 0));
                    }
                    
                    // The inner break and the do-while condition together stop paging as soon as
                    // the cap is hit partway through a page.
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

            this.Update?.Invoke(100);
            this.Finished?.Invoke();
        }
        
        /// <summary>
        /// Follows the same flow as WriteData, but each piece goes to filePath through its own
        /// WriteFile call. There is one call for the header, one per page of rows and one for any
        /// fallback text.
        /// </summary>
        private void WriteDataBuffered(string filePath)
        {
            this.Started?.Invoke();
            
            var initialResult = DatabaseSession.Query(new AnchorTextQuery(_anchorTextQuerySettings, 1, 1));

            if (initialResult.Total == 0)
            {
                WriteFile(filePath, writer =>
                {
                    CsvExportBase.WriteString(writer, "No data available for this export.", true);
                });
                this.Update?.Invoke(100);
                this.Finished?.Invoke();
                return;
            }

            var pageSize = 10_000;
            
            this.Update?.Invoke(1);
    
            Task.Delay(1000).Wait();
            this.Update?.Invoke(4);
            
            WriteFile(filePath, writer =>
            {
                this.AddHeaderForReportQueryResults(_anchorTextQuerySettings, initialResult, writer);
            });

            // Here the roles swap: count drives the progress ratio and rowNumber drives the stop
            // checks.
            var rowNumber = 2;
            var pageIndex = 1;
            var count = 2;

            // Each page of Link results
            do
            {
                var currentPageSize = pageSize;
                var result = DatabaseSession.Query(new AnchorTextQuery(_anchorTextQuerySettings, pageIndex, currentPageSize));
                pageIndex++;

                if (!result.Items.HasItems())
                {
                    break;
                }

                WriteFile(filePath, writer =>
                {
                    foreach (var item in result.Items)
                    {
                        count++;

                        if (!(item is IDictionary<string, object> dic))
                        {
                            break;
                        }

                        foreach (var key in dic.Keys)
                        {
                            var value = dic[key];

                            if (string.Equals(key, "Id", StringComparison.Ordinal) || string.Equals(key, "RowNumber", StringComparison.Ordinal) || string.Equals(key, "UrlHash", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            if (string.Equals(key, "NonDescriptiveText", StringComparison.Ordinal))
                            {
                                value = string.Equals("Not Set", value.ToString(), StringComparison.OrdinalIgnoreCase) ? "No" : value.ToString();
                            }
                            
                            WriteValue(writer, value);
                        }

                        StartNewRow(writer);

                        rowNumber++;

                        var progress = 0m;
                        if (count > 2)
                        {
                            progress = ((decimal)count / initialResult.Total) * 100;
                        }

                        if (progress < 98)
                        {
                            this.Update?.Invoke((int)Math.Round(progress, 0));
                        }
                        
                        // The inner loop stops at this fixed row number. The outer loop stops only
                        // when rowNumber equals MaximumRowCount or a page is empty.
                        if (rowNumber == 1048570)
                        {
                            break;
                        }
                    }
                });
            } while (rowNumber != MaximumRowCount);
            
            if (rowNumber == 0)
            {
                WriteFile(filePath, writer =>
                {
                    WriteValue(writer, "No data available for this export.");
                });
            }
            
            this.Update?.Invoke(100);
            this.Finished?.Invoke();
        }
        
        /// <summary>
        /// Writes one cell per header name from the count query, skipping Id and RowNumber, then
        /// ends the row. A null result or null Headers writes nothing, not even the line break.
        /// </summary>
        protected void AddHeaderForReportQueryResults(AnchorTextQuerySettings linkQuerySettings, AnchorTextQueryResults reportQueryResults, TextWriter writer)
        {
            if (reportQueryResults?.Headers is null)
            {
                return;
            }

            foreach (var header in reportQueryResults.Headers)
            {
                var headerName = header;
                if (headerName.Equals("Id", StringComparison.Ordinal) || headerName.Equals("RowNumber", StringComparison.Ordinal))
                {
                    //there is no need to add header for Id or Row Number
                    continue;
                }
                WriteString(writer, headerName, true);
            }

            StartNewRow(writer); 
        }
    }
}
