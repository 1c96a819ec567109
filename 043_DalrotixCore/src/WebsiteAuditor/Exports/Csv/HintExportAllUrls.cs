/*
 * Writes a CSV export of the URL rows that one hint's predicates select, to a file, a string or a
 * stream. Export picks a path and writes only when no file is there yet, while ExportToFile always
 * rewrites. WriteData either hands a writer to a custom exporter type named by the hint, or runs
 * AddHintDataWithJoin. That method queries once for the total and headers, then pages through
 * results with WriteRows until a page is empty or the row limit is hit. Cancellation is checked
 * only on the file path, and failures there are logged and any partial file is deleted.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using Dalrotix.License.Abstractions;
using Logger = Serilog.ILogger;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class HintExportAllUrls : CsvExportBase
    {
        public HintExportAllUrls(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession, string hintId, bool addToRootFolder = false, bool allUrls = false, CancellationToken cancellationToken = default) : base(websiteAuditCrawl, databaseSession)
        {
            // The hint is looked up by id after the static cache is loaded for this crawl and
            // session, so Get runs against a filled cache; template number and export file name
            // keep their defaults of 0 and null.
            var hintsClient = new HintsClient(websiteAuditCrawl, LicenseType.None);
            HintsClient.LoadCache(websiteAuditCrawl, databaseSession, LicenseType.Trial);
            _hint = hintsClient.Get(hintId);
            _addToRootFolder = addToRootFolder;
            _allUrls = allUrls;
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Takes an already resolved hint and adds a template number, copied into the query
        /// settings, and an export file name, which makes Export use the HTML-template path
        /// generator.
        /// </summary>
        public HintExportAllUrls(
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession,
            Hint hint,
            bool addToRootFolder = false,
            int templateNumber = 0,
            string exportFileName = null,
            bool allUrls = false, 
            CancellationToken cancellationToken = default) : base(websiteAuditCrawl, databaseSession)
        {
            _hint = hint;
            _addToRootFolder = addToRootFolder;
            _templateNumber = templateNumber;
            _exportFileName = exportFileName;
            _allUrls = allUrls;
            _cancellationToken = cancellationToken;
        }

        public override string Export()
        {
            // A non-empty _exportFileName, set only by the second constructor, picks the template
            // path; otherwise the standard hint export path is used.
            var outputFile = string.Empty;
            if (_exportFileName.IsNotNullOrEmpty())
            {
                outputFile = GenerateHtmlTemplateHintExportFilePath(WebsiteAuditCrawl, _hint, _exportFileName, _addToRootFolder);
            }
            else
            {
                outputFile = GenerateHintExportFilePath(WebsiteAuditCrawl, _hint, _addToRootFolder);
            }

            // An existing file at the chosen path is returned as is, so a repeated Export reuses
            // earlier output instead of querying again.
            if (!File.Exists(outputFile))
            {
                ExportToFile(outputFile);
            }

            return outputFile;
        }

        public override string ExportToString()
        {
            // Passes the TextWriter overload of WriteData to the base helper, so errors are
            // swallowed and the caller gets whatever was written before a failure.
            return WriteToString(WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        /// <summary>
        /// Unlike Export, this always regenerates: any existing file is deleted before writing.
        /// </summary>
        public void ExportToFile(string filePath)
        {
            Logger.Information("Exporting {FilePath}", filePath);

            if (File.Exists(filePath))
            {
                Logger.Information("{FilePath} already exists - deleting", filePath);
                File.Delete(filePath);
            }
            WriteData(filePath);
        }

        #region Private

        /// <summary>
        /// Raises Started, reports step progress at 1 of 100, and raises Update(100) and Finished
        /// only on success; after an exception the file is removed and Finished is not raised.
        /// </summary>
        private void WriteData(string filePath)
        {
            try
            {
                Started?.Invoke();
                var hintTitle = HttpUtility.HtmlDecode(_hint.Title);

                IncrementStep();
                SendMessage($"Building {hintTitle} Export", 1, 100);
                Logger.Information("Building {HintTitle} Export", hintTitle);

                if (_hint.CustomExportTypeName.IsNotNullOrEmpty())
                {
                    // A custom exporter gets one writer for the whole file, while the built-in
                    // export is given the path so it can make a separate WriteFile call for
                    // headers and for each page.
                    WriteFile(filePath, (writer) => BuildCustomExport(_hint, writer));
                }
                else
                {
                    BuildExport(_hint, filePath);
                }

                Update?.Invoke(100);
                Finished?.Invoke();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error writing file {FilePath} for crawl {WebsiteAuditCrawlId}", filePath, WebsiteAuditCrawl.Id);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Same progress events as the file overload, but any exception is discarded without
        /// logging and no output is removed.
        /// </summary>
        private void WriteData(TextWriter writer)
        {
            try
            {
                Started?.Invoke();
                var hintTitle = HttpUtility.HtmlDecode(_hint.Title);

                IncrementStep();
                SendMessage($"Building {hintTitle} Export", 1, 100);

                if (_hint.CustomExportTypeName.IsNotNullOrEmpty())
                {
                    BuildCustomExport(_hint, writer);
                }
                else
                {
                    BuildExport(_hint, writer);
                }

                Update?.Invoke(100);
                Finished?.Invoke();
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        private void BuildCustomExport(Hint hint, TextWriter writer)
        {
            // The type is looked up by full name only in the assembly that defines
            // ICustomHintExporter and must have a constructor taking the hint, the crawl and the
            // session; an unknown name gives a null type, so CreateInstance throws and the
            // caller's catch handles it.
            var exporterType = typeof(ICustomHintExporter).Assembly.GetType(hint.CustomExportTypeName);
            var exporter = (ICustomHintExporter)Activator.CreateInstance(exporterType, hint, WebsiteAuditCrawl, DatabaseSession);

            exporter.WriteData(writer);
        }

        /// <summary>
        /// Discards exceptions from the paged export; AddHintDataWithJoin already logs and cleans
        /// up the errors it catches itself.
        /// </summary>
        private void BuildExport(Hint hint, string filePath)
        {
            try
            {
                AddHintDataWithJoin(hint, filePath);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        private void BuildExport(Hint hint, TextWriter writer)
        {
            try
            {
                AddHintDataWithJoin(hint, writer);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        private readonly Hint _hint;
        private readonly bool _addToRootFolder;
        private readonly bool _allUrls;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Set only by the second constructor and passed on as the query's TemplateNumber.
        /// </summary>
        private readonly int _templateNumber;
        /// <summary>
        /// When non-empty, Export builds an HTML-template file path from this name.
        /// </summary>
        private readonly string _exportFileName;

        /// <summary>
        /// A null hint writes nothing and creates no file.
        /// </summary>
        protected void AddHintDataWithJoin(Hint hint, string filePath)
        {
            if (hint == null)
            {
                return;
            }

            // Uses a scoped session from ProcessDatabaseSessionCache, not the DatabaseSession
            // passed to the constructor; the using declaration releases it when the method
            // returns.
            using var sessionHolder = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
            var dbSession = sessionHolder.Session;

            try
            {
                var settings = ReportQuerySettings(hint);

                if (_cancellationToken.IsCancellationRequested)
                {
                    Logger.Information("Cancellation requested");
                    Cancel();
                    return;
                }

                Logger.Information("Getting row count");
                // A page-1, size-1 query fetches only the total count and the header names that
                // WriteHeaders and the progress math rely on.
                var initial = dbSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, 1, 1, false, false, false));
                if (initial.Total == 0)
                {
                    Logger.Information("No data available");
                    // An empty result still yields a file, holding the single cell "No data
                    // available" and no header row.
                    WriteFile(filePath, (writer) => WriteString(writer, "No data available"));
                    return;
                }

                Logger.Information("Total Rows: {TotalRows}", initial.Total);
                WriteFile(filePath, (writer) => WriteHeaders(hint, settings, initial, writer));

                // rowNumber starts at 2 because the header is row 1; each written data row raises
                // it by one, so after 10 data rows it is 12.
                var pageNumber = 1;
                var rowNumber = 2;
                while (true)
                {
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        Logger.Information("Cancellation requested");
                        Cancel();
                        return;
                    }

                    Logger.Information("Fetching page {PageNumber} of data.", pageNumber);
                    var results = dbSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, pageNumber, PageSize));
                    if (!results.Items.HasItems())
                    {
                        break;
                    }

                    Logger.Information("Fetched page {PageNumber} of data. Current row number {RowNumber}", pageNumber, rowNumber);
                    // The lambda assigns rowNumber, so the limit check below sees the count
                    // WriteRows returned for this page.
                    WriteFile(filePath, (writer) =>
                    {
                        rowNumber = WriteRows(hint, results, writer, rowNumber, initial);
                    });

                    // WriteRows already stops at the limit mid-page; this check then ends paging.
                    // With MaximumRowCount 1000, rowNumber hits 1000 after 998 data rows and the
                    // method returns without the final log line.
                    if (!_allUrls && MaximumRowCount == rowNumber)
                    {
                        return;
                    }
                    
                    pageNumber++;
                }

                Logger.Information("Finished. {RowsWritten} rows written", rowNumber);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error writing file {FilePath} for crawl {WebsiteAuditCrawlId}", filePath, WebsiteAuditCrawl.Id);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
        }

        /// <summary>
        /// Mirrors the file overload for a caller-owned writer, with no cancellation checks and no
        /// cleanup, since there is no file to delete.
        /// </summary>
        protected void AddHintDataWithJoin(Hint hint, TextWriter writer)
        {
            if (hint == null)
            {
                return;
            }

            using var sessionHolder = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
            var dbSession = sessionHolder.Session;
            try
            {
                var settings = ReportQuerySettings(hint);
                var initial = dbSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, 1, 1, false, false, false));
                if (initial.Total == 0)
                {
                    // As in the file case, an empty result produces only the "No data available"
                    // cell.
                    WriteString(writer, "No data available");
                    return;
                }

                WriteHeaders(hint, settings, initial, writer);
                var pageNumber = 1;
                var rowNumber = 2;
                while (true)
                {
                    var results = dbSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, pageNumber, PageSize));
                    if (!results.Items.HasItems())
                    {
                        break;
                    }

                    rowNumber = WriteRows(hint, results, writer, rowNumber, initial);

                    // Breaks instead of returning; the effect is the same because nothing follows
                    // the loop here.
                    if (!_allUrls && MaximumRowCount == rowNumber)
                    {
                        break;
                    }
                    
                    pageNumber++;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error writing export for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }
        }

        /// <summary>
        /// Writes one CSV line per dictionary item and returns the updated rowNumber; items that
        /// are not dictionaries are skipped and not counted.
        /// </summary>
        private int WriteRows(Hint hint, ReportQueryResults results, TextWriter writer, int rowNumber, ReportQueryResults initial)
        {
            Logger.Information("Writing Rows");
            foreach (var item in results.Items)
            {
                if (item is IDictionary<string, object> dic)
                {
                    var url = string.Empty;
                    var linkCount = 0;
                    var columnsProcessed = 0;
                    
                    // Id, RowNumber and UrlHash are left out; the other values are written in the
                    // dictionary's key order, which must match the order of the header names for
                    // columns to line up.
                    var orderedKeys = dic.Keys.Where(a => !string.Equals(a, "Id", StringComparison.Ordinal) && !string.Equals(a,"RowNumber", StringComparison.Ordinal) && !string.Equals(a,"UrlHash", StringComparison.Ordinal));
                    
                    foreach (var key in orderedKeys)
                    {
                        var value = dic[key];
                        try
                        {
                            var enumerateEachItem = true;
                            if (string.Equals(key, "Url", StringComparison.Ordinal))
                            {
                                // The URL is kept to compute the hash used to look up example
                                // references or links after the columns.
                                url = value.ToString();
                                enumerateEachItem = false; // no need to enumerate URLs in case there are multiple one are extracted, we want the address column to be a full URL
                            }
                            else if (string.Equals(key, "ParentUrl", StringComparison.Ordinal))
                            {
                                enumerateEachItem = false; // no need to enumerate URLs in case there are multiple one are extracted, we want the address column to be a full URL
                            }
                            else if (hint.ShowExampleLinks && linkCount == 0 && string.Equals(key, "InternalInlinkUrlCount", StringComparison.Ordinal))
                            {
                                // Only the first InternalInlinkUrlCount value is captured, and
                                // only when the hint shows example links; zero later suppresses
                                // the link columns.
                                linkCount = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                            }

                            // URL and ParentUrl are written with replaceCommas false so the full
                            // address stays in one cell; every other value uses true.
                            WriteValue(writer, value, replaceCommas: enumerateEachItem);
                        }
                        catch (Exception e)
                        {
                            Logger.Warning(e, "Error writing column {Column}", key);
                            // A failing column still gets an empty cell so the later columns stay
                            // under their headers.
                            WriteString(writer, string.Empty);
                        }
                        finally
                        {
                            columnsProcessed += 1;
                        }
                    }

                    var urlHashId = UriHelper.UriHash(url, false);
                    // References take precedence over links, the same order WriteHeaders uses to
                    // add the extra header columns.
                    if (hint.ShowResourceReferences)
                    {
                        AddExampleReferencingUrls(writer, urlHashId);
                    }
                    else if (hint.ShowExampleLinks)
                    {
                        // With no inlinks, the example link cells are not written and the row ends
                        // after the data columns.
                        if (linkCount > 0)
                        {
                            AddExampleLinkingUrls(writer, urlHashId);
                        }
                    }

                    rowNumber++;
                    StartNewRow(writer);

                    // Checked after each row, so the limit can cut a page short.
                    if (!_allUrls && MaximumRowCount == rowNumber)
                    {
                        return rowNumber;
                    }

                    var percentage = 0M;
                    if (rowNumber > 2)
                    {
                        // Progress is rows written so far over the total; rowNumber 50 with Total
                        // 200 gives 25.
                        percentage = rowNumber / (decimal)initial.Total * 100;
                    }

                    // Values from 98 up are not sent, leaving the final 100 to WriteData.
                    if (percentage < 98)
                    {
                        Update?.Invoke((int)Math.Round(percentage, 0));
                    }
                }
            }

            return rowNumber;
        }

        private void WriteHeaders(Hint hint, ReportQuerySettings<UrlResource> reportQuerySettings, ReportQueryResults initial, TextWriter writer)
        {
            Logger.Information("Writing Headers");
            
            // The AMP suffix is applied only when the hint is in the AMP section and its query
            // actually includes an AmpUrl column.
            var showAmpUrl = string.Equals(hint.Section, "AMP", StringComparison.Ordinal);
            if (showAmpUrl)
            {
                showAmpUrl = reportQuerySettings.Columns.Any(c => string.Equals(c.PropertyName, "AmpUrl", StringComparison.Ordinal));
            }

            // Hint ids containing "redirect" in any case have their "First Parent URL" header
            // shortened to "Parent URL".
            var showFirstUrlAsParentUrl = hint.Id.IsNotNullOrEmpty() && hint.Id.IndexOf("redirect", StringComparison.OrdinalIgnoreCase) > -1;

            foreach (var header in initial.Headers)
            {
                // Skips the same Id and RowNumber fields that WriteRows leaves out of each row.
                if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                {
                    continue;
                }
                
                var text = header;
                if (showAmpUrl && string.Equals(text, "URL", StringComparison.Ordinal))
                {
                    text += " (References AMP Page URL)";
                }
                else if (header.Contains("URL Rank"))
                {
                    text = "UR";
                }
                else if (showFirstUrlAsParentUrl && string.Equals(header, "First Parent URL", StringComparison.Ordinal))
                {
                    text = "Parent URL";
                }

                WriteString(writer, text);
            }

            // Adds 5 reference headers, or 25 link headers (URL, Text, Nofollow, Location and
            // Image for each of 5 links), to match what the row writers append.
            if (hint.ShowResourceReferences)
            {
                for (var i = 0; i < 5; i++)
                {
                    WriteString(writer, $"Example Ref {i + 1} URL");
                }
            }
            else if (hint.ShowExampleLinks)
            {
                for (var i = 0; i < 5; i++)
                {
                    WriteString(writer, $"Example Link {i + 1} URL");
                    WriteString(writer, $"Example Link {i + 1} Text");
                    WriteString(writer, $"Example Link {i + 1} Nofollow");
                    WriteString(writer, $"Example Link {i + 1} Location");
                    WriteString(writer, $"Example Link {i + 1} Image");
                }
            }
            StartNewRow(writer);
        }

        /// <summary>
        /// Builds query settings from the hint: copied predicates, its sorts, join, distinct flag
        /// (null means false), the template number and, if the hint names any, its columns.
        /// </summary>
        private ReportQuerySettings<UrlResource> ReportQuerySettings(Hint hint)
        {
            var reportQuerySettings = new ReportQuerySettings<UrlResource>(WebsiteAuditCrawl.Id, WebsiteAuditCrawl.Settings, ReportQueryType.All);
            var predicates = new List<Predicate>();
                
            // Each predicate is copied field by field into a new Predicate, so the settings do not
            // hold the hint's own instances.
            foreach (var predicate in hint.Predicates)
            {
                predicates.Add(
                    new Predicate
                    {
                        ConditionOperator = predicate.ConditionOperator,
                        DataType = predicate.DataType,
                        Field = predicate.Field,
                        PredicateOperator = predicate.PredicateOperator,
                        Value = predicate.Value
                    });
            }

            reportQuerySettings.AddPredicates(predicates);
            reportQuerySettings.AddSorts(hint.Sort);
            reportQuerySettings.Join = hint.Join;
            reportQuerySettings.Distinct = hint.Distinct ?? false;
            reportQuerySettings.TemplateNumber = _templateNumber;

            var hintColumns = new List<string>();
            hintColumns.AddRange(HintsClient.GetHintColumns(hint));
            // Without hint columns the settings keep their default column set; with them, the list
            // is replaced.
            if (hintColumns.HasItems())
            {
                reportQuerySettings.Columns = new List<ExplorerColumn>();
                // Id and Url are placed first and duplicates are dropped, keeping first
                // occurrences: ["Url","Title"] becomes ["Id","Url","Url","Title"], then
                // ["Id","Url","Title"].
                hintColumns.Insert(0, "Id");
                hintColumns.Insert(1, "Url");
                reportQuerySettings.AddColumnsByName(hintColumns.Distinct(StringComparer.Ordinal).ToList());
            }

            return reportQuerySettings;
        }

        #endregion
    }
}
