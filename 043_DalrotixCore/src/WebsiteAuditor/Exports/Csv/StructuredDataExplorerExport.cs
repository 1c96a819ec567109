/*
 * Writes structured-data explorer results as CSV to a file, a string or a stream, and all three
 * routes share WriteData. WriteData queries a one-row page to learn the total and the column
 * names, writes a header row, then pages through results in blocks of 10000 rows. Each cell is
 * reformatted by its column name: internal keys are skipped, and error names are mapped to enum
 * descriptions with a "Schema:" or "Google:" prefix. Progress goes out through the Started, Update
 * and Finished callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.StructuredData;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    internal class StructuredDataExplorerExport<T> : CsvExportBase
    {
        /// <summary>
        /// Used only to build the output file name, from Name, HintId and Filtered.
        /// </summary>
        private readonly ExporterSettings<T> _settings;
        /// <summary>
        /// Reused for the count query, every page query and the header; its ExplorerType decides
        /// whether AutoEntityId is read.
        /// </summary>
        private readonly StructuredDataQuerySettings _structuredDataQuerySettings;

        public StructuredDataExplorerExport(ExporterSettings<T> settings, StructuredDataQuerySettings structuredDataQuerySettings, Dalrotix.Core.Application application, WebsiteAuditCrawl websiteAuditCrawl, Core.Data.IProcessDatabaseSession databaseSession) : base(application, websiteAuditCrawl, databaseSession)
        {
            _settings = settings;
            _structuredDataQuerySettings = structuredDataQuerySettings;
        }

        public override string Export()
        {
            // With no Name this timestamp alone is the file name part; with a Name and no HintId
            // it becomes Name_timestamp; with a HintId the timestamp is dropped, giving Name or
            // Name_filtered.
            var exportDateTimePution = DateTime.Now.ToString("yyyyMMddHHmmss");

            if (_settings.Name.IsNotNullOrEmpty())
            {
                if (String.IsNullOrWhiteSpace(_settings.HintId))
                {
                    exportDateTimePution = _settings.Name + "_" + exportDateTimePution;
                }
                else
                {
                    // Appending null adds nothing, so an unfiltered export is named by Name alone
                    // and repeat exports resolve to the same path.
                    exportDateTimePution = _settings.Name + (_settings.Filtered ? "_filtered" : null);
                }
            }

            var path = GenerateReportExportFilePath(WebsiteAuditCrawl, exportDateTimePution);

            // An existing file is returned as it is, without writing the data again.
            if (!File.Exists(path))
            {
                WriteFile(path, WriteData);
            }

            return path;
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
            Started?.Invoke();

            // Page 1 with size 1 only supplies the total and the headers for the rest of the
            // export.
            var counterQuery = DatabaseSession.Query(new StructuredDataQuery(_structuredDataQuerySettings, 1, 1));

            if (counterQuery.Total == 0)
            {
                WriteString(writer, "No data available for this export.", true);
                Update?.Invoke(100);
                Finished?.Invoke();
                return;
            }

            var rowCount = counterQuery.Total;

            // Page size, while idx is the page number and starts at 1.
            var offset = 10000;

            Update?.Invoke(1);

            System.Threading.Thread.Sleep(1000);

            Update?.Invoke(4);

            AddHeaderForReportQueryResults(_structuredDataQuerySettings, counterQuery, writer);
            // rowsWritten is checked against MaximumRowCount after each row and ends both loops
            // when equal.
            int rowsWritten = 2;
            int idx = 1;
            int exportCounter = 2;

            var errorConvertersList = new Dictionary<string, int>();
            var descriptionConvertersList = new Dictionary<string, string>();

            // Maps each ErrorType name to its description and numeric value; values below 200 are
            // labelled Schema, others Google.
            foreach (ErrorType enumValue in Enum.GetValues(typeof(ErrorType)))
            {
                var errorKey = enumValue.ToString();

                descriptionConvertersList.Add(errorKey, enumValue.DescriptionAttr());

                errorConvertersList.Add(errorKey, (int)enumValue);
            }

            do
            {
                GCManager.ForceMemoryCollection();
                var limit = offset;

                var query = new StructuredDataQuery(_structuredDataQuerySettings, idx, limit);

                query = DatabaseSession.Query(query);

                idx = idx + 1;

                // An empty page ends paging.
                if (!query.Items.HasItems())
                {
                    break;
                }

                foreach (var item in query.Items)
                {
                    exportCounter = exportCounter + 1;

                    // An item that is not a column dictionary ends the current page.
                    if (!(item is IDictionary<string, object> row))
                    {
                        break;
                    }

                    var autoEntity = false;

                    // Only for ExplorerType 0, an AutoEntityId of "Yes" makes the EntityId cell
                    // read "Not Found".
                    if ((int)_structuredDataQuerySettings.ExplorerType == 0 && row.ContainsKey("AutoEntityId"))
                    {
                        autoEntity = row["AutoEntityId"].ToString() == "Yes";
                    }

                    foreach (var valueKey in row.Keys)
                    {
                        // These keys are never written, so they must match what the header leaves
                        // out for columns to line up.
                        if (valueKey == "Id" || valueKey == "UrlHash" || valueKey == "AutoEntityId" || valueKey == "RowNumber")
                        {
                            continue;
                        }

                        var value = row[valueKey];

                        if (valueKey == "Name")
                        {
                            // Strips every "@", so "@type" is written as "type".
                            var ren = value.ToString().Replace("@", string.Empty);

                            WriteString(writer, ren, true);
                            continue;
                        }

                        if (valueKey == "Format")
                        {
                            // Any format starting with "JSON" in any case, such as "json-ld", is
                            // written as "JSON-LD".
                            if (value.ToString().StartsWith("JSON", StringComparison.InvariantCultureIgnoreCase))
                            {
                                WriteString(writer, "JSON-LD", true);
                                continue;
                            }
                            WriteString(writer, $"{value}", true);
                            continue;
                        }

                        if (valueKey == "EntityId")
                        {
                            if (autoEntity)
                            {
                                WriteString(writer, "Not Found", true);
                                continue;
                            }

                            WriteString(writer, $"{value}", true);
                            continue;
                        }

                        if (valueKey == "Error")
                        {
                            // Spaces are removed so a spaced error name can match the enum member
                            // name.
                            var exceptionNameRef = (value?.ToString() ?? string.Empty).Replace(" ", string.Empty);

                            if (errorConvertersList.ContainsKey(exceptionNameRef))
                            {
                                if (errorConvertersList[exceptionNameRef] < 200)
                                {
                                    WriteString(writer, "Schema: " + descriptionConvertersList[exceptionNameRef], true);
                                    continue;
                                }

                                WriteString(writer, "Google: " + descriptionConvertersList[exceptionNameRef], true);
                                continue;
                            }

                            // A null or empty error becomes "None"; other unmatched error text
                            // falls through to WriteValue.
                            if (value == null || value.ToString().IsNullOrEmpty())
                            {
                                WriteString(writer, "None", true);
                                continue;
                            }
                        }

                        WriteValue(writer, value);
                    }

                    StartNewRow(writer);
                    rowsWritten++;

                    decimal percentComplete = 0;

                    // Example: rowCount 1000 and exportCounter 52 give 5.2, reported as 5.
                    if (exportCounter > 2)
                    {
                        percentComplete = (decimal)exportCounter / (decimal)rowCount * 100;
                    }

                    // Values of 98 and above are held back; 100 is reported once after the loop.
                    if (percentComplete < 98)
                    {
                        Update?.Invoke((int)Math.Round(percentComplete, 0));
                    }

                    if (rowsWritten == MaximumRowCount)
                    {
                        break;
                    }
                }

            } while (rowsWritten != MaximumRowCount);

            if (rowsWritten == 0)
            {
                WriteValue(writer, "No data available for this export.");
            }

            Update?.Invoke(100);
            Finished?.Invoke();
        }


        protected void AddHeaderForReportQueryResults(StructuredDataQuerySettings linkQuerySettings, StructuredDataQueryResults reportQueryResults, TextWriter writer)
        {
            // Null results or headers write nothing, not even the row break.
            if (reportQueryResults?.Headers == null)
            {
                return;
            }

            foreach (var columns in reportQueryResults.Headers)
            {
                // Only Id and RowNumber are left out of the header.
                if (columns != "Id" && columns != "RowNumber")
                {
                    WriteString(writer, columns, true);
                }
            }

            StartNewRow(writer);
        }
    }
}
