/*
 * Builds a CSV export of the URLs that match one audit hint and writes it to a file, a string or a
 * stream. WriteData or WriteDataBuffered hands the work to a custom exporter type named by the
 * hint, or else to the generic path. The generic path turns the hint's predicates, sorts, join and
 * columns into a UrlResource report query. That query runs once for a single row to learn the
 * total and the headers, then page by page until a page comes back empty or the row cap is
 * reached, writing a header row and one CSV row per URL, optionally followed by example
 * referencing or linking URLs. The buffered path writes in separate WriteFile calls, one for the
 * header and one per page, and deletes the file when a failure reaches its catch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv;

/// <summary>
/// Progress goes out through Started, Update and Finished. Update receives whole percentages: the
/// generic path reports values below 98, and the wrappers send 100 once the build returns.
/// </summary>
public sealed class HintExport2 : CsvExportBase
{
    /// <summary>
    /// The hint drives the export: its Predicates, Sort, Join, Distinct, Section, Id and the
    /// ShowResourceReferences and ShowExampleLinks flags shape the query and the extra columns.
    /// </summary>
    readonly Dalrotix.Core.Hints.Hint _hint;
    /// <summary>
    /// Only passed on to the path generators, which decide how it changes the file location.
    /// </summary>
    readonly bool _addToRootFolder;
    /// <summary>
    /// Copied into the query settings' TemplateNumber; it stays 0 when the hint-id constructor is
    /// used.
    /// </summary>
    readonly int _templateNumber;
    /// <summary>
    /// When set, Export names the file through the HTML template path generator instead of the
    /// plain hint path; it is null from the hint-id constructor.
    /// </summary>
    readonly string _exportFileName;

    /// <summary>
    /// Looks the hint up by id through a HintsClient bound to the crawl. It leaves the template
    /// number at 0 and the export file name null, so Export uses GenerateHintExportFilePath for
    /// objects built here.
    /// </summary>
    public HintExport2(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession,
        string hintId, bool addToRootFolder = false)
        : base(websiteAuditCrawl, databaseSession)
    {
        // Cannot use .GetHint extension because need template number sometimes
        // Pass the website audit crawl here, as this ensures the correct error hints are loaded for the tech level
        var hintsClient = new Dalrotix.Core.Hints.HintsClient(websiteAuditCrawl, default(License.Abstractions.LicenseType));
        // Loads the hint cache for this crawl and session before the lookup below reads from the
        // client.
        Dalrotix.Core.Hints.HintsClient.LoadCache(websiteAuditCrawl, databaseSession, License.Abstractions.LicenseType.Pro);

        _hint = hintsClient.Get(hintId);
        _addToRootFolder = addToRootFolder;
    }

    /// <summary>
    /// Takes an already resolved hint, so no lookup or cache load happens; templateNumber and
    /// exportFileName let callers target a template and a named file.
    /// </summary>
    public HintExport2(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession,
        Dalrotix.Core.Hints.Hint hint, bool addToRootFolder = false, int templateNumber = 0, string exportFileName = null)
        : base(websiteAuditCrawl, databaseSession)
    {
        _hint = hint;
        _addToRootFolder = addToRootFolder;
        _templateNumber = templateNumber;
        _exportFileName = exportFileName;
    }

    /// <summary>
    /// Chooses the file path, then builds the file only if nothing exists at that path, so a file
    /// left by an earlier run is returned as it is without querying again. Failed builds delete
    /// their file, so a later call regenerates it.
    /// </summary>
    public override string Export()
    {
        var filePath = string.Empty;

        if (_exportFileName.IsNotNullOrEmpty())
        {
            filePath = GenerateHtmlTemplateHintExportFilePath(WebsiteAuditCrawl, _hint, _exportFileName,
                _addToRootFolder);
        }
        else
        {
            filePath = GenerateHintExportFilePath(WebsiteAuditCrawl, _hint, _addToRootFolder);
        }

        if (!File.Exists(filePath))
        {
            WriteDataBuffered(filePath);
        }

        return filePath;
    }

    /// <summary>
    /// Runs the unbuffered writer against the TextWriter that WriteToString supplies and returns
    /// its result; no file is touched.
    /// </summary>
    public override string ExportToString()
    {
        return WriteToString(WriteData);
    }

    /// <summary>
    /// Same as ExportToString but through WriteToStream, returning a reader over the written data.
    /// </summary>
    public override StreamReader ExportToStream()
    {
        return WriteToStream(WriteData);
    }

    /// <summary>
    /// Shared by the string and stream exports. It raises Started, posts a building message with
    /// the decoded title, runs the custom or generic builder into the one writer, then reports 100
    /// and Finished. An exception reaching this catch skips Update(100) and Finished.
    /// </summary>
    private void WriteData(TextWriter writer)
    {
        try
        {
            Started?.Invoke();

            // HtmlDecode turns entities in the stored title, such as &amp;, into plain characters
            // for the progress message.
            var hintTitle = HttpUtility.HtmlDecode(_hint.Title);
            IncrementStep();
            SendMessage($"Building {hintTitle} Export", 1, 100);

            // A non-empty CustomExportTypeName takes over the whole export; the query-based
            // builder runs only when it is null or empty.
            if (_hint.CustomExportTypeName.IsNotNullOrEmpty())
                BuildCustomExport(_hint, writer);
            else
                BuildExport(_hint, writer);

            Update?.Invoke(100);
            Finished?.Invoke();
        }
        catch
        {
            // Eat any job control exceptions
        }
    }

    /// <summary>
    /// File counterpart of WriteData with the same events and dispatch. When an exception reaches
    /// this catch, it removes the partly written file so Export will not return it on a later call.
    /// </summary>
    private void WriteDataBuffered(string filePath)
    {
        try
        {
            Started?.Invoke();

            var hintTitle = HttpUtility.HtmlDecode(_hint.Title);
            IncrementStep();
            SendMessage($"Building {hintTitle} Export", 1, 100);

            if (_hint.CustomExportTypeName.IsNotNullOrEmpty())
                BuildCustomExportBuffered(_hint, filePath);
            else
                BuildExportBuffered(_hint, filePath);

            Update?.Invoke(100);
            Finished?.Invoke();
        }
        catch
        {
            // Eat any job control exceptions
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
    }

    /// <summary>
    /// Resolves the type by full name inside the assembly that defines ICustomHintExporter and
    /// constructs it with the hint, the crawl and the constructor's session, in that argument
    /// order. That instance then writes all the output itself.
    /// </summary>
    void BuildCustomExport(Dalrotix.Core.Hints.Hint hint, TextWriter writer)
    {
        var exporter = (Dalrotix.Core.Hints.Exporters.ICustomHintExporter) Activator.CreateInstance(
            typeof(Dalrotix.Core.Hints.Exporters.ICustomHintExporter).Assembly.GetType(hint.CustomExportTypeName),
            hint, WebsiteAuditCrawl, DatabaseSession);

        exporter.WriteData(writer);
    }

    /// <summary>
    /// Wraps the custom exporter in one WriteFile call, so its whole output goes to the file in a
    /// single pass.
    /// </summary>
    void BuildCustomExportBuffered(Dalrotix.Core.Hints.Hint hint, string filePath)
    {
        WriteFile(filePath, (writer) => { BuildCustomExport(hint, writer); });
    }

    /// <summary>
    /// Errors from the generic builder are swallowed here, so WriteData still raises Update(100)
    /// and Finished after a failed build.
    /// </summary>
    void BuildExport(Dalrotix.Core.Hints.Hint hint, TextWriter writer)
    {
        try
        {
            AddHintDataWithJoin(hint, writer);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Works like BuildExport; the file cleanup on failure happens inside
    /// AddHintDataWithJoinBuffered before this catch is reached.
    /// </summary>
    void BuildExportBuffered(Dalrotix.Core.Hints.Hint hint, string filePath)
    {
        try
        {
            AddHintDataWithJoinBuffered(hint, filePath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Generic writer: builds the query from the hint, writes the headers, then writes each result
    /// page into the same writer. A null hint writes nothing at all, not even the no-data line.
    /// </summary>
    protected void AddHintDataWithJoin(Dalrotix.Core.Hints.Hint hint, TextWriter writer)
    {
        if (hint == null)
        {
            return;
        }

        // The queries run on a session leased for this crawl, not on the session given to the
        // constructor. The using declaration releases the lease when the method returns, including
        // at the early returns below.
        using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
        var databaseSession = lease.Session;
        try
        {
            // The settings start with only the crawl id and crawl settings; everything specific to
            // the hint is added below before any query is sent.
            var minUrlResults = new Dalrotix.Core.Reports.ReportQuerySettings<Dalrotix.Core.WebsiteAuditor.Urls.UrlResource>
            (
                WebsiteAuditCrawl.Id, WebsiteAuditCrawl.Settings, Dalrotix.WebsiteAuditor.Reporting.ReportQueryType.All
            );

            List<Dalrotix.WebsiteAuditor.Reporting.Predicate> predicates =
                new List<Dalrotix.WebsiteAuditor.Reporting.Predicate>();

            // Each hint predicate is copied field by field into the reporting Predicate type that
            // AddPredicates accepts.
            foreach (var r in hint.Predicates)
            {
                predicates.Add(new Dalrotix.WebsiteAuditor.Reporting.Predicate
                {
                    ConditionOperator = r.ConditionOperator,
                    DataType = r.DataType,
                    Field = r.Field,
                    PredicateOperator = r.PredicateOperator,
                    Value = r.Value
                });
            }

            minUrlResults.AddPredicates(predicates);
            minUrlResults.AddSorts(hint.Sort);
            minUrlResults.Join = hint.Join;
            // A hint with no Distinct value queries without distinct.
            minUrlResults.Distinct = hint.Distinct ?? false;
            minUrlResults.TemplateNumber = _templateNumber;

            // add columns by checking explicit columns for hint
            var explicitColumns = new List<string>();
            explicitColumns.AddRange(Dalrotix.Core.Hints.HintsClient.GetHintColumns(hint));

            // Without explicit hint columns the settings keep their default column set. With them,
            // Id and Url go first, and an ordinal Distinct keeps the first copy of each name. For
            // example, hint columns ["Title", "Url"] become ["Id", "Url", "Title", "Url"] and then
            // ["Id", "Url", "Title"].
            if (explicitColumns.HasItems())
            {
                minUrlResults.Columns = new List<Dalrotix.Core.Reports.ExplorerColumn>();
                explicitColumns.Insert(0, "Id");
                explicitColumns.Insert(1, "Url");
                minUrlResults.AddColumnsByName(explicitColumns.Distinct(StringComparer.Ordinal).ToList());
            }

            // This first query asks for one row starting at 1, only to read Total and Headers
            // before anything is written.
            var initial =
                databaseSession.QueryWithAttach<Dalrotix.Core.Reports.ReportQueryResults>(
                    new Dalrotix.Core.Reports.ReportQuery<Dalrotix.Core.WebsiteAuditor.Urls.UrlResource>(
                        "UrlResource",
                        minUrlResults, 1, 1));

            // A zero total writes the single cell "No data available" and no header row.
            if (initial.Total == 0)
            {
                WriteString(writer, "No data available");
                return;
            }

            // Is this an AMP hint?
            var isAmpHint = string.Equals(hint.Section, "AMP", StringComparison.Ordinal);
            // The AMP rename applies only when the section is exactly "AMP" and one of the query
            // columns maps to the AmpUrl property.
            if (isAmpHint)
            {
                isAmpHint = minUrlResults.Columns.Any(x =>
                    string.Equals(x.PropertyName, "AmpUrl", StringComparison.Ordinal));
            }

            // Is this a redirect hint?
            var isRedirectHint = (hint.Id.IsNotNullOrEmpty() && hint.Id.IndexOf("redirect", StringComparison.OrdinalIgnoreCase) > -1) ? true : false;

            ////////////
            // Headers
            ////////////
            foreach (var header in initial.Headers)
            {
                // Id and RowNumber come back as headers but are dropped, matching the keys skipped
                // in each row.
                if (header.Equals("Id", StringComparison.Ordinal)
                    || header.Equals("RowNumber", StringComparison.Ordinal))
                {
                    continue;
                }

                var newHeader = header;
                // At most one rename applies to each header, tested in this order. An AMP hint's
                // "URL" gets a suffix. Any header containing "URL Rank" becomes "UR". For a hint
                // whose id contains "redirect" in any case, "First Parent URL" becomes "Parent
                // URL".
                if (isAmpHint && string.Equals(newHeader, "URL", StringComparison.Ordinal))
                {
                    newHeader += " (References AMP Page URL)";
                }
                else if (header.Contains("URL Rank"))
                {
                    newHeader = "UR";
                }
                else if (isRedirectHint && string.Equals(header, "First Parent URL", StringComparison.Ordinal))
                {
                    newHeader = "Parent URL";
                }

                WriteString(writer, newHeader);
            }

            // Additional headers based on explicit column numbers
            if (hint.ShowResourceReferences)
            {
                // example ref pages
                for (int i = 0; i < 5; i++)
                {
                    // Five reference URL columns are added. ShowResourceReferences wins over
                    // ShowExampleLinks both here and in the rows, keeping headers and row cells in
                    // step.
                    WriteString(writer, $"Example Ref {i + 1} URL");
                }
            }
            else if (hint.ShowExampleLinks)
            {
                // example pages
                for (int i = 0; i < 5; i++)
                {
                    // Each of the five example links takes five columns, 25 in all, in the order
                    // URL, Text, Nofollow, Location, Image.
                    WriteString(writer, $"Example Link {i + 1} URL");
                    WriteString(writer, $"Example Link {i + 1} Text");
                    WriteString(writer, $"Example Link {i + 1} Nofollow");
                    WriteString(writer, $"Example Link {i + 1} Location");
                    WriteString(writer, $"Example Link {i + 1} Image");
                }
            }

            // Closes the header row before any data row.
            StartNewRow(writer);

            // start is passed with PageSize to each page query and advances by one per loop.
            var start = 1;
            // end is the count of rows written plus 2. It serves as the progress numerator and as
            // the value compared with MaximumRowCount, so a cap of 1000 stops after 998 data rows.
            var end = 2;

            while (true)
            {
                // The loop ends when a page has no items. Items that are not dictionaries are
                // skipped without writing a row or moving end.
                var results =
                    databaseSession.QueryWithAttach<Dalrotix.Core.Reports.ReportQueryResults>(
                        new Dalrotix.Core.Reports.ReportQuery<Dalrotix.Core.WebsiteAuditor.Urls.UrlResource>("UrlResource",
                            minUrlResults, start, PageSize, false, false, true));

                if (!results.Items.HasItems())
                {
                    break;
                }

                foreach (var item in results.Items)
                {
                    if (item is IDictionary<string, object> urlResult)
                    {
                        // needed for example referencing/linking
                        var url = string.Empty;
                        var inlinkCount = 0;
                        var resourcesCount = 0;

                        // Cells follow the key order of the row dictionary; Id, RowNumber and
                        // UrlHash never produce a cell.
                        foreach (var key in urlResult.Keys)
                        {
                            if (string.Equals(key, "Id", StringComparison.Ordinal)
                                || string.Equals(key, "RowNumber", StringComparison.Ordinal)
                                || string.Equals(key, "UrlHash", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var value = urlResult[key];
                            // A value that fails to write or convert is written as an empty cell, so
                            // the rest of the row stays under its headers.
                            try
                            {
                                var writeToCsv = true;

                                // Url and ParentUrl go to WriteValue with writeToCsv false. The
                                // Url value is also kept, because its hash keys the example
                                // lookups after the row.
                                if (string.Equals(key, "Url", StringComparison.Ordinal))
                                {
                                    // add url string to variable for example linking
                                    url = value.ToString();

                                    // closure here
                                    writeToCsv = false;
                                }
                                else if (string.Equals(key, "ParentUrl", StringComparison.Ordinal))
                                {
                                    // these values aren't needed as need to be the same as the first page passed in
                                    writeToCsv = false;
                                }
                                else if (hint.ShowExampleLinks && inlinkCount == 0 && string.Equals(key, "InternalInlinkUrlCount", StringComparison.Ordinal))
                                {
                                    // need this value for example linking
                                    inlinkCount = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                                }

                                // Every kept key reaches WriteValue, including
                                // InternalInlinkUrlCount. When example links are shown, that value
                                // is also read once per row into inlinkCount with the invariant
                                // culture.
                                WriteValue(writer, value, null, writeToCsv);
                            }
                            catch (Exception e)
                            {
                                WriteString(writer, string.Empty);
                            }

                            resourcesCount++;
                        }

                        // Hash of this row's Url; it keys the example lookups below.
                        var urlHash = Dalrotix.Common.Uris.UriHelper.UriHash(url);

                        if (hint.ShowResourceReferences)
                        {
                            // Reference examples are appended for every row. Link examples are
                            // appended only when the row's inlink count is above zero, so a row
                            // with no inlinks ends after its data cells.
                            AddExampleReferencingUrls(writer, urlHash);
                        }
                        else if (hint.ShowExampleLinks && inlinkCount > 0)
                        {
                            AddExampleLinkingUrls(writer, urlHash);
                        }

                        end++;
                        StartNewRow(writer);

                        // Checked after every row, so the cap can stop the export partway through
                        // a page.
                        if (MaximumRowCount == end)
                        {
                            return;
                        }

                        var percentComplete = 0M;

                        // Progress is end divided by Total, times 100. With Total 200 and 48 rows
                        // written, end is 50 and Update gets 25. Values of 98 or more are held
                        // back, so the wrapper's 100 is the last report.
                        if (end > 2)
                        {
                            percentComplete = ((decimal) end / initial.Total) * 100;
                        }

                        if (percentComplete < 98)
                        {
                            Update?.Invoke((int) Math.Round(percentComplete, 0));
                        }
                    }
                }

                // Repeats the cap check after the page ends.
                if (MaximumRowCount == end)
                {
                    return;
                }

                // Moves on to the next page query.
                start++;
            }
        }
        catch
        {
            // Eat any job control exceptions
        }
    }

    /// <summary>
    /// Same query, headers and row layout as AddHintDataWithJoin, but it writes to filePath through
    /// separate WriteFile calls: one for the no-data line or the header, then one per page.
    /// Progress is reported once per page instead of once per row.
    /// </summary>
    protected void AddHintDataWithJoinBuffered(Dalrotix.Core.Hints.Hint hint, string filePath)
    {
        if (hint == null)
        {
            return;
        }

        // Leased session for this crawl, released when the method returns.
        using var lease = ProcessDatabaseSessionCache.AcquireScoped(WebsiteAuditCrawl, Logger);
        var databaseSession = lease.Session;

        try
        {
            var minUrlResults = new Dalrotix.Core.Reports.ReportQuerySettings<Dalrotix.Core.WebsiteAuditor.Urls.UrlResource>
            (
                WebsiteAuditCrawl.Id, WebsiteAuditCrawl.Settings, Dalrotix.WebsiteAuditor.Reporting.ReportQueryType.All
            );

            List<Dalrotix.WebsiteAuditor.Reporting.Predicate> predicates =
                new List<Dalrotix.WebsiteAuditor.Reporting.Predicate>();

            foreach (var r in hint.Predicates)
            {
                predicates.Add(new Dalrotix.WebsiteAuditor.Reporting.Predicate
                {
                    ConditionOperator = r.ConditionOperator,
                    DataType = r.DataType,
                    Field = r.Field,
                    PredicateOperator = r.PredicateOperator,
                    Value = r.Value
                });
            }

            minUrlResults.AddPredicates(predicates);
            minUrlResults.AddSorts(hint.Sort);
            minUrlResults.Join = hint.Join;
            minUrlResults.Distinct = hint.Distinct ?? false;
            minUrlResults.TemplateNumber = _templateNumber;

            // add columns by checking explicit columns for hint
            var explicitColumns = new List<string>();
            explicitColumns.AddRange(Dalrotix.Core.Hints.HintsClient.GetHintColumns(hint));

            if (explicitColumns.HasItems())
            {
                minUrlResults.Columns = new List<Dalrotix.Core.Reports.ExplorerColumn>();
                explicitColumns.Insert(0, "Id");
                explicitColumns.Insert(1, "Url");
                minUrlResults.AddColumnsByName(explicitColumns.Distinct(StringComparer.Ordinal).ToList());
            }

            var initial =
                databaseSession.QueryWithAttach<Dalrotix.Core.Reports.ReportQueryResults>(
                    new Dalrotix.Core.Reports.ReportQuery<Dalrotix.Core.WebsiteAuditor.Urls.UrlResource>(
                        "UrlResource",
                        minUrlResults, 1, 1));

            // With no rows the file holds only the no-data line.
            if (initial.Total == 0)
            {
                WriteFile(filePath, (writer) => { WriteString(writer, "No data available"); });
                return;
            }

            // Is this an AMP hint?
            var isAmpHint = string.Equals(hint.Section, "AMP", StringComparison.Ordinal);
            if (isAmpHint)
            {
                isAmpHint = minUrlResults.Columns.Any(x =>
                    string.Equals(x.PropertyName, "AmpUrl", StringComparison.Ordinal));
            }

            // Is this a redirect hint?
            var isRedirectHint = (hint.Id.IsNotNullOrEmpty() && hint.Id.IndexOf("redirect", StringComparison.OrdinalIgnoreCase) > -1) ? true : false;

            // The header block matches the unbuffered method and is written in its own WriteFile
            // call before any page is queried.
            WriteFile(filePath, (writer) =>
            {
                ////////////
                // Headers
                ////////////
                foreach (var header in initial.Headers)
                {
                    if (header.Equals("Id", StringComparison.Ordinal)
                        || header.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var newHeader = header;
                    if (isAmpHint && string.Equals(newHeader, "URL", StringComparison.Ordinal))
                    {
                        newHeader += " (References AMP Page URL)";
                    }
                    else if (header.Contains("URL Rank"))
                    {
                        newHeader = "UR";
                    }
                    else if (isRedirectHint && string.Equals(header, "First Parent URL", StringComparison.Ordinal))
                    {
                        newHeader = "Parent URL";
                    }

                    WriteString(writer, newHeader);
                }

                // Additional headers based on explicit column numbers
                if (hint.ShowResourceReferences)
                {
                    // example ref pages
                    for (int i = 0; i < 5; i++)
                    {
                        WriteString(writer, $"Example Ref {i + 1} URL");
                    }
                }
                else if (hint.ShowExampleLinks)
                {
                    // example pages
                    for (int i = 0; i < 5; i++)
                    {
                        WriteString(writer, $"Example Link {i + 1} URL");
                        WriteString(writer, $"Example Link {i + 1} Text");
                        WriteString(writer, $"Example Link {i + 1} Nofollow");
                        WriteString(writer, $"Example Link {i + 1} Location");
                        WriteString(writer, $"Example Link {i + 1} Image");
                    }
                }

                StartNewRow(writer);
            });

            var start = 1;
            var end = 2;

            while (true)
            {
                var results =
                    databaseSession.QueryWithAttach<Dalrotix.Core.Reports.ReportQueryResults>(
                        new Dalrotix.Core.Reports.ReportQuery<Dalrotix.Core.WebsiteAuditor.Urls.UrlResource>("UrlResource",
                            minUrlResults, start, PageSize, false, false, true));

                if (!results.Items.HasItems())
                {
                    break;
                }

                // All rows of one page go through one WriteFile call. The return inside only
                // leaves this lambda, which is why the cap is tested again after the call.
                WriteFile(filePath, (writer) =>
                {
                    foreach (var item in results.Items)
                    {
                        if (item is IDictionary<string, object> urlResult)
                        {
                            // needed for example referencing/linking
                            var url = string.Empty;
                            var inlinkCount = 0;
                            var resourcesCount = 0;

                            foreach (var key in urlResult.Keys)
                            {
                                if (string.Equals(key, "Id", StringComparison.Ordinal)
                                    || string.Equals(key, "RowNumber", StringComparison.Ordinal)
                                    || string.Equals(key, "UrlHash", StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                var value = urlResult[key];
                                try
                                {
                                    var writeToCsv = true;

                                    if (string.Equals(key, "Url", StringComparison.Ordinal))
                                    {
                                        // add url string to variable for example linking
                                        url = value.ToString();

                                        // closure here
                                        writeToCsv = false;
                                    }
                                    else if (string.Equals(key, "ParentUrl", StringComparison.Ordinal))
                                    {
                                        // these values aren't needed as need to be the same as the first page passed in
                                        writeToCsv = false;
                                    }
                                    else if (hint.ShowExampleLinks && inlinkCount == 0 && string.Equals(key, "InternalInlinkUrlCount", StringComparison.Ordinal))
                                    {
                                        // need this value for example linking
                                        inlinkCount = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                                    }

                                    WriteValue(writer, value, null, writeToCsv);
                                }
                                catch (Exception e)
                                {
                                    WriteString(writer, string.Empty);
                                }

                                resourcesCount++;
                            }

                            var urlHash = Dalrotix.Common.Uris.UriHelper.UriHash(url);

                            if (hint.ShowResourceReferences)
                            {
                                AddExampleReferencingUrls(writer, urlHash);
                            }
                            else if (hint.ShowExampleLinks && inlinkCount > 0)
                            {
                                AddExampleLinkingUrls(writer, urlHash);
                            }

                            end++;
                            StartNewRow(writer);

                            if (MaximumRowCount == end)
                            {
                                return;
                            }
                        }
                    }
                });

                // end grows by one for each row written, and the page write stops at MaximumRowCount.
                if (MaximumRowCount == end)
                {
                    return;
                }

                // Percent uses end after the whole page. For example, with Total 500 and a first
                // page of 100 rows, end is 102 and Update gets 20.
                var percentComplete = 0M;

                if (end > 2)
                {
                    percentComplete = ((decimal) end / initial.Total) * 100;
                }

                if (percentComplete < 98)
                {
                    Update?.Invoke((int) Math.Round(percentComplete, 0));
                }

                if (MaximumRowCount == end)
                {
                    return;
                }

                start++;
            }
        }
        catch
        {
            // Eat any job control exceptions
            if (File.Exists(filePath))
                File.Delete(filePath);
        }
    }
}
