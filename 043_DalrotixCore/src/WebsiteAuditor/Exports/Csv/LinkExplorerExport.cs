/*
 * Writes the rows of a link query for a crawl as CSV, either to a timestamped file, to a string or
 * to a stream. A one-row probe query first reads the total and the headers. If the total is zero,
 * only a no-data message is written. Otherwise the header row goes out, and pages of 10,000 rows
 * are fetched until a page comes back empty or the row counter reaches MaximumRowCount. The crawl
 * setting DoCompressedLinkAnalysis picks CompressedLinkQuery or LinkQuery for every query, and
 * progress is reported through Started, Update and Finished.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    /// <summary>
    /// T appears only through ExporterSettings&lt;T&gt;, which shapes the file name; the link rows
    /// themselves come from LinkQuerySettings.
    /// </summary>
    public class LinkExplorerExport<T> : CsvExportBase
    {
        /// <summary>
        /// Supplies Name, HintId, Filtered and ReportQuerySettings, which are read only to build
        /// the export file name.
        /// </summary>
        readonly ExporterSettings<T> _settings;
        /// <summary>
        /// Shared by every query built here; WriteData and WriteDataBuffered set its TotalLinks
        /// before querying, so the caller's instance is changed in place.
        /// </summary>
        readonly LinkQuerySettings _linkQuerySettings;

        public LinkExplorerExport(ExporterSettings<T> settings, LinkQuerySettings linkQuerySettings,
            WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(websiteAuditCrawl, databaseSession)
        {
            _settings = settings;
            _linkQuerySettings = linkQuerySettings;
        }

        /// <summary>
        /// Builds a file name from the settings and the current local time, then writes the file
        /// only when nothing exists yet at the generated path, and returns that path either way.
        /// </summary>
        public override string Export()
        {
            // The yyyyMMddHHmmss form sorts chronologically as text, and the invariant culture
            // keeps its digits and calendar independent of the user's locale.
            var timeString = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            var fileName = timeString;
            // Without a Name, the timestamp alone is the file name. With a Name, an empty or
            // whitespace HintId gives Name_timestamp. Otherwise Filtered adds _filtered_, and a
            // predicate on a field containing UrlHash adds _for_url_. If neither holds, the bare
            // timestamp is kept.
            if (_settings.Name.IsNotNullOrEmpty())
            {
                if (_settings.HintId.IsNullOrWhiteSpace())
                {
                    fileName = $"{_settings.Name}_{timeString}";
                }
                else if (_settings.Filtered)
                {
                    fileName = $"{_settings.Name}_filtered_{DateTime.Now:yyyyMMddHHmmss}";
                }
                else if (_settings.ReportQuerySettings?.Predicates?.Any(p => p.Field.Contains("UrlHash")) == true)
                {
                    fileName = $"{_settings.Name}_for_url_{DateTime.Now:yyyyMMddHHmmss}";
                }
            }

            var path = GenerateReportExportFilePath(WebsiteAuditCrawl, fileName);

            if (!File.Exists(path))
            {
                WriteDataBuffered(path);
            }

            return path;
        }

        /// <summary>
        /// The string and stream forms both run the unbuffered WriteData against a writer supplied
        /// by the base class.
        /// </summary>
        public override string ExportToString()
        {
            return WriteToString(WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        /// <summary>
        /// Writes the whole export to one writer in a single pass; its steps mirror
        /// WriteDataBuffered, which instead hands the header and each page to WriteFile.
        /// </summary>
        private void WriteData(TextWriter writer)
        {
            Started?.Invoke();

            // Doesn't really matter how many...just so it's not zero, which will return no results
            _linkQuerySettings.TotalLinks = 10;

            // The probe asks for page 1 with one row; its Total drives the progress percentage and
            // its Headers build the CSV header.
            IDatabaseQuery<LinkQueryResults> query;
            if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
            {
                query = new CompressedLinkQuery(_linkQuerySettings, 1, 1);
            }
            else
            {
                query = new LinkQuery(_linkQuerySettings, 1, 1);
            }

            // The session comes from the cache rather than the constructor's session, and the
            // using declaration releases the lease when the method returns, including the early
            // no-data return.
            using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
            var session = lease.Session;

            var initialResult = session.Query(query);

            // On an empty result, only the message is written, with no header row, and progress
            // jumps straight to 100.
            if (initialResult.Total == 0)
            {
                WriteString(writer, "No data available for this export.", true);
                this.Update?.Invoke(100);
                this.Finished?.Invoke();

                return;
            }

            // Page numbers start at 1 and advance after every query, including a query that
            // returns an empty page.
            var pageSize = 10000;
            this.Update?.Invoke(1);

            // The one-second wait blocks the calling thread between the progress reports of 1 and
            // 4.
            Task.Delay(1000).Wait();

            this.Update?.Invoke(4);

            // Header cells come from the probe's Headers, skipping Id and RowNumber, and are
            // written before any data row.
            AddHeaderForReportQueryResults(_linkQuerySettings, initialResult, writer);

            // count feeds the progress percentage, and rowNumber is compared with MaximumRowCount;
            // both start at 2, so when MaximumRowCount is above 2, at most MaximumRowCount minus 2
            // data rows are written.
            var count = 2;
            var currentPageNumber = 1;
            int rowNumber = 2;

            do
            {
                var limit = pageSize;

                IDatabaseQuery<LinkQueryResults> pagedQuery;

                if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
                {
                    pagedQuery = new CompressedLinkQuery(_linkQuerySettings, currentPageNumber, limit);
                }
                else
                {
                    pagedQuery = new LinkQuery(_linkQuerySettings, currentPageNumber, limit);
                }

                var result = session.Query(pagedQuery);

                currentPageNumber += 1;

                // An empty page ends the export, which is how paging stops when there are fewer
                // rows than the limit allows.
                if (!result.Items.HasItems())
                {
                    break;
                }

                foreach (var item in result.Items)
                {
                    count++;

                    // Each item is read as a column-name-to-value dictionary, and its values are
                    // written in the dictionary's key order.
                    var row = item as IDictionary<string, object>;
                    if (row is null)
                    {
                        break;
                    }

                    // Identifier, hash, ParentUrl and RowNumber columns are skipped and never
                    // written as cells.
                    foreach (var key in row.Keys)
                    {
                        if (string.Equals(key, "UrlId", StringComparison.Ordinal) ||
                            string.Equals(key, "ParentUrlId", StringComparison.Ordinal) || //Used for referring 3rd party asset
                            string.Equals(key, "ParentUrl", StringComparison.Ordinal) || //Used for referring 3rd party asset
                            string.Equals(key, "ParentUrlHash", StringComparison.Ordinal) || //Used for compressed links
                            string.Equals(key, "HrefHash", StringComparison.Ordinal) || // Used for compressed links
                            string.Equals(key, "UrlHash", StringComparison.Ordinal) || //Used for compressed links
                            string.Equals(key, "HtmlNodeUrlTextHash", StringComparison.Ordinal) || // Used for compressed links
                            string.Equals(key, "RowNumber", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        //For unlinked 3rd party assets, use the ParentUrl value instead of None
                        var value = row[key];
                        // escapeValue is passed as replaceCommas; ReferringUrl and Href are
                        // written with it off, and every other column has it on.
                        bool escapeValue = true;

                        if (string.Equals(key, "ReferringUrl", StringComparison.Ordinal))
                        {
                            escapeValue = false;
                            // When ReferringUrl is the exact text None and the row has a non-empty
                            // ParentUrl, the parent URL is written instead, even though
                            // ParentUrl's own column is skipped.
                            if (string.Equals(value.ToString(), "None", StringComparison.Ordinal) && row.TryGetValue("ParentUrl", out var referringUrlParentUrl))
                            {
                                var parent = referringUrlParentUrl?.ToString();
                                if (parent.IsNotNullOrEmpty())
                                {
                                    value = parent;
                                }
                            }
                        }
                        else if (string.Equals(key, "Href", StringComparison.Ordinal))
                        {
                            escapeValue = false;
                        }
                        else if (string.Equals(key, "IsNofollow", StringComparison.Ordinal) ||
                            string.Equals(key, "IsSponsored", StringComparison.Ordinal) ||
                            string.Equals(key, "IsUgc", StringComparison.Ordinal) ||
                            string.Equals(key, "IsImage", StringComparison.Ordinal) ||
                            string.Equals(key, "IsInternal", StringComparison.Ordinal))
                            {
                                // For the five flag columns, Not Set in any letter case becomes
                                // No, and any other value is written as its string form, so Yes
                                // stays Yes.
                                value = (string.Equals("Not Set", value.ToString(), StringComparison.OrdinalIgnoreCase)) ? "No" : value.ToString();
                            }

                        WriteValue(writer, value, replaceCommas: escapeValue);
                    }

                    StartNewRow(writer);

                    // Progress is count over the probe Total as a percent, and count is already 3
                    // at the first row; for example, with a Total of 1,000, the 47th row gives
                    // count 49, so 4.9 rounds to 5.
                    var progress = (decimal)0;
                    if (count > 2)
                    {
                        progress = (decimal)count / initialResult.Total * 100;
                    }

                    // Values of 98 or more are not reported, so 100 is sent only after all pages
                    // are written.
                    if (progress < 98)
                    {
                        this.Update?.Invoke((int)Math.Round(progress));
                    }

                    rowNumber += 1;
                    // The break leaves only the row loop, and the do-while condition then ends
                    // paging as well.
                    if (rowNumber == MaximumRowCount)
                    {
                        break;
                    }
                }

            } while (rowNumber != MaximumRowCount);

            if (rowNumber == 0)
            {
                WriteValue(writer, "No data available for this export.", replaceCommas: true);
            }

            // Completion is reported once, after paging stops for either reason.
            this.Update?.Invoke(100);
            this.Finished?.Invoke();
        }

        /// <summary>
        /// Follows the same query, skipping and rewriting rules as WriteData, but the header and
        /// each fetched page are passed to WriteFile in separate calls, in that order, all with the
        /// same path.
        /// </summary>
        private void WriteDataBuffered(string filePath)
        {
            Started?.Invoke();

            // Doesn't really matter how many...just so it's not zero, which will return no results
            _linkQuerySettings.TotalLinks = 10;

            IDatabaseQuery<LinkQueryResults> query;
            if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
            {
                query = new CompressedLinkQuery(_linkQuerySettings, 1, 1);
            }
            else
            {
                query = new LinkQuery(_linkQuerySettings, 1, 1);
            }

            // The cached session lease is released when this method returns, including the early
            // no-data return.
            using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
            var session = lease.Session;
            var initialResult = session.Query(query);

            if (initialResult.Total == 0)
            {
                // When there are no rows, the file receives only the message, with no header.
                WriteFile(filePath, writer =>
                {
                    WriteString(writer, "No data available for this export.", true);
                });

                this.Update?.Invoke(100);
                this.Finished?.Invoke();

                return;
            }

            // As in WriteData, pages hold 10,000 rows, and page numbers advance after every query.
            var pageSize = 10000;
            this.Update?.Invoke(1);

            Task.Delay(1000).Wait();

            this.Update?.Invoke(4);

            // The header is written in its own WriteFile call before the first page is fetched.
            WriteFile(filePath, writer =>
            {
                AddHeaderForReportQueryResults(_linkQuerySettings, initialResult, writer);
            });



            // The counters match WriteData, except that rowNumber is incremented before the
            // progress update; the row limit works out the same.
            int rowNumber = 2;
            var currentPageNumber = 1;
            var count = 2;
            do
            {
                var limit = pageSize;

                IDatabaseQuery<LinkQueryResults> pagedQuery;

                if (WebsiteAuditCrawl.Settings.DoCompressedLinkAnalysis)
                {
                    pagedQuery = new CompressedLinkQuery(_linkQuerySettings, currentPageNumber, limit);
                }
                else
                {
                    pagedQuery = new LinkQuery(_linkQuerySettings, currentPageNumber, limit);
                }

                var result = session.Query(pagedQuery);
                
                currentPageNumber += 1;

                // An empty page ends paging before anything is handed to WriteFile for that page.
                if (!result.Items.HasItems())
                {
                    break;
                }

                // The rows are written inside this WriteFile callback, so the break below leaves
                // only this page's row loop, and the do-while condition stops further pages.
                WriteFile(filePath, writer =>
                {
                    foreach (var item in result.Items)
                    {
                        count++;

                        var row = item as IDictionary<string, object>;
                        if (row is null)
                        {
                            break;
                        }

                        // The same identifier, hash and row-number columns as in WriteData are
                        // skipped.
                        foreach (var key in row.Keys)
                        {
                            if (string.Equals(key, "UrlId", StringComparison.Ordinal) ||
                                string.Equals(key, "ParentUrlId", StringComparison.Ordinal) || //Used for referring 3rd party asset
                                string.Equals(key, "ParentUrl", StringComparison.Ordinal) || // Used for referring 3rd party asset
                                string.Equals(key, "ParentUrlHash", StringComparison.Ordinal) || //Used for compressed links
                                string.Equals(key, "HrefHash", StringComparison.Ordinal) || // Used for compressed links
                                string.Equals(key, "UrlHash", StringComparison.Ordinal) || //Used for compressed links
                                string.Equals(key, "HtmlNodeUrlTextHash", StringComparison.Ordinal) || //Used for compressed links
                                string.Equals(key, "RowNumber", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            //For unlinked 3rd party assets, use the ParentUrl value instead of None
                            var value = row[key];
                            bool escapeValue = true;

                            if (string.Equals(key, "ReferringUrl", StringComparison.Ordinal))
                            {
                                escapeValue = false;
                                // An exact None in ReferringUrl is replaced by a non-empty
                                // ParentUrl from the same row.
                                if (string.Equals(value.ToString(), "None", StringComparison.Ordinal) && row.TryGetValue("ParentUrl", out var referringUrlParentUrl))
                                {
                                    var parent = referringUrlParentUrl?.ToString();
                                    if (parent.IsNotNullOrEmpty())
                                    {
                                        value = parent;
                                    }
                                }
                            }
                            else if (string.Equals(key, "Href", StringComparison.Ordinal))
                            {
                                escapeValue = false;
                            }
                            else if (string.Equals(key, "IsNofollow", StringComparison.Ordinal) ||
                                string.Equals(key, "IsSponsored", StringComparison.Ordinal) ||
                                string.Equals(key, "IsUgc", StringComparison.Ordinal) ||
                                string.Equals(key, "IsImage", StringComparison.Ordinal) ||
                                string.Equals(key, "IsInternal", StringComparison.Ordinal))
                            {
                                // Not Set in any letter case becomes No for the five flag columns.
                                value = (string.Equals("Not Set", value.ToString(), StringComparison.OrdinalIgnoreCase)) ? "No" : value.ToString();
                            }

                            WriteValue(writer, value, replaceCommas: escapeValue);
                        }

                        StartNewRow(writer);

                        rowNumber += 1;

                        var progress = (decimal)0;
                        if (count > 2)
                        {
                            // With count starting at 2, the 47th row of a 1,000 Total reports 4.9,
                            // which rounds to 5.
                            progress = (decimal)count / initialResult.Total * 100;
                        }

                        if (progress < 98)
                        {
                            this.Update?.Invoke((int)Math.Round(progress));
                        }
                        
                        if (rowNumber == MaximumRowCount)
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
                    WriteValue(writer, "No data available for this export.", replaceCommas: true);
                });
            }

            this.Update?.Invoke(100);
            this.Finished?.Invoke();
        }

        /// <summary>
        /// Writes one header cell for each entry in Headers except Id and RowNumber, then ends the
        /// row; a null result or null Headers writes nothing, not even the row break.
        /// </summary>
        protected void AddHeaderForReportQueryResults(LinkQuerySettings linkQuerySettings, LinkQueryResults reportQueryResults, TextWriter writer)
        {
            if (reportQueryResults?.Headers == null)
            {
                return;
            }

            foreach (var header in reportQueryResults.Headers)
            {
                if (header.Equals("Id", StringComparison.Ordinal) ||
                    header.Equals("RowNumber", StringComparison.Ordinal))
                    continue;
                WriteString(writer, header, true);
            }

            StartNewRow(writer);
        }
    }
}
