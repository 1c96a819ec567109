/*
 * Exports the rows matched by one audit hint as CSV, to a file, a string or a stream. The hint's
 * predicates, sorts, join, distinct flag, column list and template number become a
 * ReportQuerySettings. A one-row query then supplies the total, the headers and the column names,
 * and the scoped session reads the rows page by page. Each row's cells are written in dictionary
 * order, sitemap hashes are replaced by sitemap URLs, and example reference or link cells can be
 * appended using the row's URL hash. Hints that name a custom exporter type skip this path and
 * pass the writer to that type. File exports write in pieces, reuse a file already at the target
 * path, and delete the file when writing fails.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dalrotix.Common.Utilities;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Web = System.Web.HttpUtility;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public sealed class HintExport : CsvExportBase
    {
        /// <summary>
        /// Row keys that never become cells. Headers are filtered separately, and only "Id" and
        /// "RowNumber" are dropped there.
        /// </summary>
        private static readonly SearchValues<string> SkipKeys =
            SearchValues.Create(["Id", "RowNumber", "UrlHash"], StringComparison.Ordinal);

        /// <summary>
        /// Maps a custom exporter type name to its resolved Type, compared ordinally, and is shared
        /// by all instances. A name that cannot be resolved throws from the factory, so nothing is
        /// stored for it and the next export with that name tries the lookup again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> ExporterTypeCache = new(StringComparer.Ordinal);

        /// <summary>
        /// Five header cells, appended after the query headers when the hint has
        /// ShowResourceReferences set.
        /// </summary>
        private static readonly string[] ExampleRefHeaders =
        {
            "Example Ref 1 URL",
            "Example Ref 2 URL",
            "Example Ref 3 URL",
            "Example Ref 4 URL",
            "Example Ref 5 URL"
        };

        /// <summary>
        /// Twenty-five header cells: five fields (URL, Text, Nofollow, Location, Image) for each of
        /// five example links, appended when ShowExampleLinks is set and ShowResourceReferences is
        /// not.
        /// </summary>
        private static readonly string[] ExampleLinkHeaders =
        {
            "Example Link 1 URL","Example Link 1 Text","Example Link 1 Nofollow","Example Link 1 Location","Example Link 1 Image",
            "Example Link 2 URL","Example Link 2 Text","Example Link 2 Nofollow","Example Link 2 Location","Example Link 2 Image",
            "Example Link 3 URL","Example Link 3 Text","Example Link 3 Nofollow","Example Link 3 Location","Example Link 3 Image",
            "Example Link 4 URL","Example Link 4 Text","Example Link 4 Nofollow","Example Link 4 Location","Example Link 4 Image",
            "Example Link 5 URL","Example Link 5 Text","Example Link 5 Nofollow","Example Link 5 Location","Example Link 5 Image"
        };

        /// <summary>
        /// The hint whose rows are exported. Every write path reads its Title, so it must not be
        /// null by the time an export runs.
        /// </summary>
        private readonly Hint _hint;
        /// <summary>
        /// Passed to the path generators only; it has no effect on the CSV content.
        /// </summary>
        private readonly bool _addToRootFolder;
        /// <summary>
        /// Copied into settings.TemplateNumber for both query paths. It stays 0 when the hint-id
        /// constructor is used.
        /// </summary>
        private readonly int _templateNumber;
        /// <summary>
        /// When non-empty, Export builds the path with GenerateHtmlTemplateHintExportFilePath
        /// instead of GenerateHintExportFilePath.
        /// </summary>
        private readonly string? _exportFileName;

        /// <summary>
        /// Looks the hint up by id. This leaves _templateNumber at 0 and _exportFileName null, so
        /// Export always uses the plain hint export path.
        /// </summary>
        public HintExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession, string hintId, bool addToRootFolder = false) : base(websiteAuditCrawl, databaseSession)
        {
            var hintClient = new HintsClient(websiteAuditCrawl, Dalrotix.License.Abstractions.LicenseType.Free);
            // The static cache load runs before the lookup by id on the client built just above.
            HintsClient.LoadCache(websiteAuditCrawl, databaseSession);
            this._hint = hintClient.Get(hintId);
            this._addToRootFolder = addToRootFolder;
        }

        /// <summary>
        /// Takes a hint object the caller already holds, with optional template number and export
        /// file name.
        /// </summary>
        public HintExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession, Hint hint, bool addToRootFolder = false, int templateNumber = 0, string? exportFileName = null) : base(websiteAuditCrawl, databaseSession)
        {
            this._hint = hint;
            this._addToRootFolder = addToRootFolder;
            this._templateNumber = templateNumber;
            this._exportFileName = exportFileName;
        }

        /// <summary>
        /// A file already at the computed path counts as a finished export and is returned without
        /// querying. Two calls with the same hint, flag and file name therefore write once and
        /// return the same path twice.
        /// </summary>
        public override string Export()
        {
            var filePath = this._exportFileName.IsNotNullOrEmpty()
                ? GenerateHtmlTemplateHintExportFilePath(WebsiteAuditCrawl, _hint, _exportFileName, _addToRootFolder)
                : GenerateHintExportFilePath(WebsiteAuditCrawl, _hint, _addToRootFolder);
            
            if (!File.Exists(filePath))
            {
                WriteDataBuffered(filePath);
            }

            return filePath;
        }

        /// <summary>
        /// In-memory output goes through the unbuffered WriteData, which writes every cell straight
        /// to the supplied writer.
        /// </summary>
        public override string ExportToString()
        {
            return WriteToString(WriteData);
        }

        /// <summary>
        /// Same unbuffered path as ExportToString, handed to WriteToStream instead.
        /// </summary>
        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        /// <summary>
        /// Raises Started, advances the step and sends a message before building. Update(100) and
        /// Finished are raised only after the build returns.
        /// </summary>
        private void WriteData(TextWriter writer)
        {
            var title = Web.HtmlDecode(_hint.Title);
            // Errors are logged and rethrown, so the caller never gets partial or empty output as
            // a finished export, and Finished is not raised.
            try
            {
                this.Started?.Invoke();
                this.IncrementStep();
                this.SendMessage($"Building {title} Export");
                if (_hint.CustomExportTypeName.IsNotNullOrEmpty())
                {
                    BuildCustomExport(_hint, writer);
                }
                else
                {
                    this.BuildExport(_hint, writer);
                }
                this.Update?.Invoke(100);
                this.Finished?.Invoke();
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error occurred during {Title} hint export", title);
                throw;
            }
        }

        /// <summary>
        /// File version of WriteData with the same event order. Custom exporters get a single
        /// WriteFile call. The built-in export writes the file itself: first the header, then the
        /// batches.
        /// </summary>
        private void WriteDataBuffered(string filePath)
        {
            try
            {
                this.Started?.Invoke();
                var title = Web.HtmlDecode(_hint.Title);
                this.IncrementStep();
                this.SendMessage($"Building {title} Export");
                
                if (_hint.CustomExportTypeName.IsNotNullOrEmpty())
                {
                   WriteFile(filePath, writer =>
                    {
                        BuildCustomExport(_hint, writer);
                    });
                }
                else
                {
                    this.BuildExportBuffered(_hint, filePath);
                }
                
                this.Update?.Invoke(100);
                this.Finished?.Invoke();
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error occurred during {Title} hint export", _hint.Title);
                // A partial file would be returned as it is by every later export.
                if (File.Exists(filePath)) File.Delete(filePath);
                throw;
            }
        }

        /// <summary>
        /// Resolves the type only in the assembly that defines ICustomHintExporter and builds it
        /// with a constructor taking the hint, the crawl and the session, in that order. A type
        /// outside that assembly throws InvalidOperationException. A type that does not implement
        /// the interface fails at the cast.
        /// </summary>
        private void BuildCustomExport(Hint hint, TextWriter writer)
        {
            // The static lambda captures nothing, so the cached factory needs only the type name.
            var customExporter = (ICustomHintExporter)Activator.CreateInstance(
                ExporterTypeCache.GetOrAdd(hint.CustomExportTypeName!, static typeName =>
                    typeof(ICustomHintExporter).Assembly.GetType(typeName) ??
                    throw new InvalidOperationException($"Type {typeName} not found")),
                hint, WebsiteAuditCrawl, DatabaseSession)!;

            customExporter.WriteData(writer);
        }
        
        /// <summary>
        /// Logs and rethrows. WriteData catches the same exception again and logs it a second time.
        /// </summary>
        private void BuildExport(Hint hint, TextWriter writer)
        {
            try
            {
                this.AddHintDataWithJoin(hint, writer);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error occurred during {Title} hint export", hint.Title);
                throw;
            }
        }

        /// <summary>
        /// Buffered counterpart of BuildExport; it logs and rethrows in the same way.
        /// </summary>
        private void BuildExportBuffered(Hint hint, string filePath)
        {
            try
            {
                this.AddHintDataWithJoinBuffered(hint, filePath);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error occurred during {Title} hint export", hint.Title);
                throw;
            }
        }

        /// <summary>
        /// Writes the header row and then every matching row to the writer. A null hint writes
        /// nothing at all.
        /// </summary>
        protected void AddHintDataWithJoin(Hint hint, TextWriter writer)
        {
            if (hint == null)
            {
                return;
            }

            // Row pages are read through this leased session, which is disposed when the method
            // exits. The sitemap lookup below uses DatabaseSession from the base class instead.
            using var sessionLease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
            var db = sessionLease.Session;

            try
            {
                var settings = new ReportQuerySettings<UrlResource>(WebsiteAuditCrawl.Id, WebsiteAuditCrawl.Settings, ReportQueryType.All);
                // Each hint predicate is copied into a new Predicate with the same five fields
                // before it is added to the settings.
                var hintPredicates = hint.Predicates.Select(hp => new Predicate
                {
                    ConditionOperator = hp.ConditionOperator,
                    DataType = hp.DataType,
                    Field = hp.Field,
                    PredicateOperator = hp.PredicateOperator,
                    Value = hp.Value
                }).ToList();

                settings.AddPredicates(hintPredicates);
                settings.AddSorts(hint.Sort);
                settings.Join = hint.Join;
                settings.Distinct = hint.Distinct ?? false;
                settings.TemplateNumber = _templateNumber;

                // When the hint lists columns, they replace the settings' columns. If it lists
                // none, settings.Columns is left as the constructor set it.
                var columPropertyNames = HintsClient.GetHintColumns(hint);
                if (columPropertyNames.HasItems())
                {
                    // Resolve and build the columns
                    settings.Columns = new List<ExplorerColumn>(columPropertyNames.Count + 2);
                    // Id and Url are always requested, and duplicates are removed ordinally with
                    // the first occurrence kept. For example, hint columns ["Url", "Title"] become
                    // ["Id", "Url", "Title"]. Url is needed because each row's URL hash drives the
                    // extra columns.
                    var columns = new List<string>(columPropertyNames.Count + 2) { "Id", "Url" };
                    columns.AddRange(columPropertyNames);
                    settings.AddColumnsByName(columns.Distinct(StringComparer.Ordinal).ToList());
                }

                // Page 1 with size 1 is fetched only for Total, Headers and Columns; the data loop
                // queries page 1 again.
                var initial = db.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, 1, 1));
                // With no rows, the output is the single cell "No data available", with no header
                // row and no row break.
                if (initial.Total == 0)
                {
                    CsvExportBase.WriteString(writer, "No data available");
                    return;
                }

                // AMP Hint Specifics
                var isAmpHint = string.Equals(hint.Section, "AMP", StringComparison.Ordinal);
                // The AMP relabel applies only when the AMP section's hint also selected the
                // AmpUrl column.
                if (isAmpHint)
                {
                    isAmpHint = settings.Columns.Any(c => string.Equals(c.PropertyName, "AmpUrl", StringComparison.Ordinal));
                }

                // Redirect Hint Specifics
                var isRedirectHint = hint.Id.IsNotNullOrEmpty() && hint.Id.Contains("redirect", StringComparison.OrdinalIgnoreCase);

                // Lazy load sitemap URL mapping only if needed
                var hasSitemapHash = initial.Columns.Any(c => c.Contains("SitemapUrlHash", StringComparison.OrdinalIgnoreCase));
                // Stays null unless a column name contains "SitemapUrlHash" in any case. Rows then
                // fall back to "Not Set" for that column.
                IReadOnlyDictionary<long, string>? sitemapHash = null;
                if (hasSitemapHash)
                {
                    // Keyed by sitemap hash, so a row's parsed hash maps straight to its sitemap
                    // URL.
                    sitemapHash = DatabaseSession.Query(new FetchXmlSitemapUrlsQuery())
                        .ToFrozenDictionary(s => s.SitemapUrlHash, s => s.SitemapUrl);
                }

                // Write Headers
                foreach (var header in initial.Headers)
                {
                    // Id and RowNumber headers are dropped. The row cells drop Id, RowNumber and
                    // UrlHash through SkipKeys.
                    if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // At most one rename applies per header, checked in this order. For example,
                    // header "URL" on an AMP hint becomes "URL (References AMP Page URL)". Any
                    // header containing "URL Rank" becomes "UR". On a redirect hint, "First Parent
                    // URL" becomes "Parent URL".
                    var outputHeader = header;
                    if (isAmpHint && string.Equals(header, "URL", StringComparison.Ordinal))
                    {
                        outputHeader = header + " (References AMP Page URL)";
                    }
                    else if (header.Contains("URL Rank"))
                    {
                        outputHeader = "UR";
                    }
                    else if (isRedirectHint && string.Equals(header, "First Parent URL", StringComparison.Ordinal))
                    {
                        outputHeader = "Parent URL";
                    }

                    CsvExportBase.WriteString(writer, outputHeader);
                }

                // References win when both flags are set. The row loop checks them in the same
                // order, so extra cells line up with these headers.
                if (hint.ShowResourceReferences)
                {
                    foreach (var h in ExampleRefHeaders) CsvExportBase.WriteString(writer, h);
                }
                else if (hint.ShowExampleLinks)
                {
                    foreach (var h in ExampleLinkHeaders) CsvExportBase.WriteString(writer, h);
                }

                CsvExportBase.StartNewRow(writer);

                // Stream Data
                int page = 1;
                // The header counts as row 1, so row holds the number of the next line to write.
                // With MaximumRowCount 5, row reaches 5 after the third data row and the export
                // stops. The test is an equality, so a MaximumRowCount below 3 never matches and
                // every row is written.
                int row = 2;

                // Captured locals for hot loop
                var showLinks = hint.ShowExampleLinks;
                var showRefs = hint.ShowResourceReferences;

                // Pages start at 1 and continue until a page comes back with no items. The loop
                // does not stop on the total from the first query.
                while (true)
                {
                    var results = db.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, page, PageSize, false, false, true));
                    if (!results.Items.HasItems())
                    {
                        break;
                    }

                    foreach (var item in results.Items)
                    {
                        // An item that is not a dictionary produces no row and does not advance
                        // row.
                        if (item is not IDictionary<string, object?> itemDictionary)
                        {
                            continue;
                        }

                        // Both values are reset for each row. If a row has no Url key, the URL
                        // hash below is computed from an empty string.
                        string url = string.Empty;
                        int inlinks = 0;

                        foreach (var kvp in itemDictionary)
                        {
                            var columnName = kvp.Key;

                            // Cells follow the dictionary's key order, not the header order.
                            if (SkipKeys.Contains(columnName)) continue;

                            var value = kvp.Value;

                            try
                            {
                                // Validation is turned off for Url and ParentUrl cells and left on
                                // for every other cell.
                                var validate = columnName is not ("Url" or "ParentUrl");

                                if (columnName.Equals("Url", StringComparison.Ordinal))
                                {
                                    url = value?.ToString() ?? string.Empty;
                                }
                                else if (showLinks && inlinks == 0 && columnName.Equals("InternalInlinkUrlCount", StringComparison.Ordinal))
                                {
                                    // Only the first InternalInlinkUrlCount is kept, and only when
                                    // links are shown. The branch does not continue, so the count
                                    // is still written as a cell below. A null value converts to
                                    // 0. A non-numeric value throws, and the catch writes an empty
                                    // cell instead.
                                    inlinks = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                                }
                                else if (columnName.Equals("SitemapUrlHash", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A null, empty or unparsable hash, a missing map, or a hash
                                    // absent from the map all write "Not Set". The continue skips
                                    // the generic write so the raw hash never appears.
                                    string? mapped = null;
                                    var str = value?.ToString();
                                    if (!string.IsNullOrEmpty(str) && long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hash))
                                    {
                                        sitemapHash?.TryGetValue(hash, out mapped);
                                    }
                                    mapped ??= "Not Set";
                                    CsvExportBase.WriteValue(writer, mapped, null, validate);
                                    continue;
                                }

                                // Url values reach this write too; the branch above only captures
                                // them.
                                CsvExportBase.WriteValue(writer, value, null, validate);
                            }
                            catch (Exception) { CsvExportBase.WriteString(writer, string.Empty); }
                        }

                        // Handle Extra Columns
                        var urlHash = UriHelper.UriHash(url, false);

                        // Links are appended only for rows with at least one internal inlink. Rows
                        // with none end after their own cells, even though the header lists the
                        // link columns.
                        if (showRefs)
                        {
                            AddExampleReferencingUrls(writer, urlHash);
                        }
                        else if (showLinks && inlinks > 0)
                        {
                            AddExampleLinkingUrls(writer, urlHash);
                        }

                        // The row break is written before the limit check, so the last row is
                        // always complete.
                        row++;
                        CsvExportBase.StartNewRow(writer);

                        if (MaximumRowCount == row) return;

                        // Progress is reported every thousand rows as a rounded percentage of the
                        // first query's total. For example, row 1000 with Total 4000 gives 25.
                        // Values of 98 and above are held back so that only WriteData reports
                        // completion.
                        if (row % 1000 == 0)
                        {
                            var pct = (decimal)row / initial.Total * 100;
                            if (pct < 98) this.Update?.Invoke((int)Math.Round(pct, 0));
                        }
                    }

                    // Stops paging once the limit matched inside the page.
                    if (MaximumRowCount == row) return;
                    page++;
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error occurred during {Title} hint export", hint.Title);
                throw;
            }
        }

        /// <summary>
        /// Same query, header and row rules as AddHintDataWithJoin, written to filePath in pieces.
        /// The header goes first, then ten-page batches, then the remainder, each through its own
        /// WriteFile call in that order.
        /// </summary>
        protected void AddHintDataWithJoinBuffered(Hint hint, string filePath)
        {
            if (hint == null)
            {
                return;
            }

            // Rows are read through the leased session. The sitemap map still comes from
            // DatabaseSession.
            using var sessionLease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
            var db = sessionLease.Session;

            try
            {
                var settings = new ReportQuerySettings<UrlResource>(WebsiteAuditCrawl.Id, WebsiteAuditCrawl.Settings, ReportQueryType.All);
                var hintPredicates = hint.Predicates.Select(hp => new Predicate
                {
                    ConditionOperator = hp.ConditionOperator,
                    DataType = hp.DataType,
                    Field = hp.Field,
                    PredicateOperator = hp.PredicateOperator,
                    Value = hp.Value
                }).ToList();

                settings.AddPredicates(hintPredicates);
                settings.AddSorts(hint.Sort);
                settings.Join = hint.Join;
                settings.Distinct = hint.Distinct ?? false;
                settings.TemplateNumber = _templateNumber;

                var columPropertyNames = HintsClient.GetHintColumns(hint);
                if (columPropertyNames.HasItems())
                {
                    // Resolve and build the columns
                    settings.Columns = new List<ExplorerColumn>(columPropertyNames.Count + 2);
                    var columns = new List<string>(columPropertyNames.Count + 2) { "Id", "Url" };
                    columns.AddRange(columPropertyNames);
                    settings.AddColumnsByName(columns.Distinct(StringComparer.Ordinal).ToList());
                }

                // Total, Headers and Columns come from this one-row probe, as in the unbuffered
                // path.
                var initial = db.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, 1, 1));
                if (initial.Total == 0)
                {
                    // Writes a file holding only "No data available". Later calls to Export return
                    // that file as it is.
                    WriteFile(filePath, writer => CsvExportBase.WriteString(writer, "No data available"));
                    return;
                }

                // AMP Hint Specifics
                var isAmpHint = string.Equals(hint.Section, "AMP", StringComparison.Ordinal);
                if (isAmpHint)
                {
                    isAmpHint = settings.Columns.Any(c => string.Equals(c.PropertyName, "AmpUrl", StringComparison.Ordinal));
                }

                // Redirect Hint Specifics
                var isRedirectHint = hint.Id.IsNotNullOrEmpty() && hint.Id.Contains("redirect", StringComparison.OrdinalIgnoreCase);

                // Lazy load sitemap URL mapping only if needed
                var hasSitemapHash = initial.Columns.Any(c => c.Contains("SitemapUrlHash", StringComparison.OrdinalIgnoreCase));
                IReadOnlyDictionary<long, string>? sitemapHash = null;
                if (hasSitemapHash)
                {
                    sitemapHash = DatabaseSession.Query(new FetchXmlSitemapUrlsQuery())
                        .ToFrozenDictionary(s => s.SitemapUrlHash, s => s.SitemapUrl);
                }

                // Write Headers
                WriteFile(filePath, writer => 
                {
                    // The header rules match the unbuffered path: Id and RowNumber dropped, at
                    // most one rename per header, and reference headers taking precedence over
                    // link headers.
                    foreach (var header in initial.Headers)
                    {
                        if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        var outputHeader = header;
                        if (isAmpHint && string.Equals(header, "URL", StringComparison.Ordinal))
                        {
                            outputHeader = header + " (References AMP Page URL)";
                        }
                        else if (header.Contains("URL Rank"))
                        {
                            outputHeader = "UR";
                        }
                        else if (isRedirectHint && string.Equals(header, "First Parent URL", StringComparison.Ordinal))
                        {
                            outputHeader = "Parent URL";
                        }

                        CsvExportBase.WriteString(writer, outputHeader);
                    }

                    if (hint.ShowResourceReferences)
                    {
                        foreach (var h in ExampleRefHeaders) CsvExportBase.WriteString(writer, h);
                    }
                    else if (hint.ShowExampleLinks)
                    {
                        foreach (var h in ExampleLinkHeaders) CsvExportBase.WriteString(writer, h);
                    }

                    CsvExportBase.StartNewRow(writer);
                });

                // Stream Data with batching for better performance
                int page = 1;
                // Starts at 2 for the header row, so limit and progress checks compare the same
                // numbers as in the unbuffered path.
                int row = 2;
                var showLinks = hint.ShowExampleLinks;
                var showRefs = hint.ShowResourceReferences;
                // The first query's total, held as a decimal so the progress division is not
                // integer division.
                var totalRows = (decimal)initial.Total;

                // Pooled StringBuilder for batching CSV output (10 pages per batch)
                var batchSize = 10;
                // Counts pages, not rows. For example, pages 1 to 10 fill the builder, page 10
                // triggers a write, and page 11 starts an empty batch.
                var batchCounter = 0;
                StringBuilder? batch = null;

                try
                {
                    // The pooled builder is returned in the finally block whether the loop ends,
                    // breaks or throws.
                    batch = ObjectPools.StringBuilderPool.Get();

                    while (true)
                    {
                        var results = db.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", settings, page, PageSize, false, false, true));
                        // The first empty page ends the export. Any rows still in the builder from
                        // fewer than ten pages are written before the break.
                        if (!results.Items.HasItems())
                        {
                            // Write any remaining batched data
                            if (batch.Length > 0)
                            {
                                var finalBatch = batch.ToString();
                                WriteFile(filePath, writer => writer.Write(finalBatch));
                            }
                            break;
                        }

                        // Cells are appended to the builder with the same per-column rules as the
                        // unbuffered path.
                        foreach (var item in results.Items)
                        {
                            if (item is not IDictionary<string, object?> itemDictionary)
                            {
                                continue;
                            }

                            string url = string.Empty;
                            int inlinks = 0;

                            // SkipKeys drops Id, RowNumber and UrlHash here too.
                            foreach (var kvp in itemDictionary)
                            {
                                var columnName = kvp.Key;
                                if (SkipKeys.Contains(columnName)) continue;

                                var value = kvp.Value;

                                try
                                {
                                    // Url and ParentUrl are appended unvalidated; every other cell
                                    // is validated.
                                    var validate = columnName is not ("Url" or "ParentUrl");

                                    if (columnName.Equals("Url", StringComparison.Ordinal))
                                    {
                                        url = value?.ToString() ?? string.Empty;
                                    }
                                    else if (showLinks && inlinks == 0 && columnName.Equals("InternalInlinkUrlCount", StringComparison.Ordinal))
                                    {
                                        // A null value gives 0, and a non-numeric value lands in
                                        // the catch, which appends an empty validated cell.
                                        inlinks = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                                    }
                                    else if (columnName.Equals("SitemapUrlHash", StringComparison.OrdinalIgnoreCase))
                                    {
                                        string? mapped = null;
                                        var str = value?.ToString();
                                        if (!string.IsNullOrEmpty(str) && long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hash))
                                        {
                                            sitemapHash?.TryGetValue(hash, out mapped);
                                        }
                                        // Every miss becomes "Not Set", and the continue keeps the
                                        // raw hash out of the output.
                                        mapped ??= "Not Set";
                                        CsvExportBase.AppendCsvValue(batch, mapped, validate);
                                        continue;
                                    }

                                    CsvExportBase.AppendCsvValue(batch, value, validate);
                                }
                                catch (Exception) { CsvExportBase.AppendCsvValue(batch, string.Empty, true); }
                            }

                            // Handle Extra Columns - need to handle specially for buffered
                            var urlHash = UriHelper.UriHash(url, false);

                            // The same precedence as the header, so only one kind of extra cells
                            // can follow a row.
                            if (showRefs)
                            {
                                AddExampleReferencingUrlsToBuffer(batch, urlHash);
                            }
                            else if (showLinks && inlinks > 0)
                            {
                                AddExampleLinkingUrlsToBuffer(batch, urlHash);
                            }

                            row++;
                            // Rows end with AppendLine on the builder rather than StartNewRow on a
                            // writer.
                            batch.AppendLine(); // End row directly

                            // This break leaves only the item loop. The page-level check below
                            // writes the partial batch and ends paging.
                            if (MaximumRowCount == row) break;
                        }

                        batchCounter++;
                        // After ten pages, the builder's text is written and the builder is
                        // cleared for the next batch.
                        if (batchCounter >= batchSize)
                        {
                            var batchContent = batch.ToString();
                            WriteFile(filePath, writer => writer.Write(batchContent));
                            batch.Clear();
                            batchCounter = 0;
                        }

                        // This check runs once per page, so progress is reported only when the row
                        // count after a page is a multiple of 1000. The percentage is truncated,
                        // not rounded; 24.975 reports 24.
                        if (row % 1000 == 0)
                        {
                            var pct = (decimal)row / totalRows * 100;
                            if (pct < 98) this.Update?.Invoke((int)pct);
                        }

                        // On reaching the limit, the unwritten part of the batch goes to the file
                        // before paging stops.
                        if (MaximumRowCount == row)
                        {
                            if (batch.Length > 0)
                            {
                                var remainingBatch = batch.ToString();
                                WriteFile(filePath, writer => writer.Write(remainingBatch));
                            }
                            break;
                        }
                        page++;
                    }
                }
                finally
                {
                    // batch is null only if taking it from the pool threw.
                    if (batch != null)
                    {
                        // The builder is handed back through this call after its contents were
                        // copied with ToString, so no output depends on it afterwards.
                        Dalrotix.Core.ObjectPools.Return(batch);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error occurred during {Title} hint export", hint.Title);
                // A partial file would be returned as it is by every later export.
                if (File.Exists(filePath)) File.Delete(filePath);
                throw;
            }
        }
    }
}
