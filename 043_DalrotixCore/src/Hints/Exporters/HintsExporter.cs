/*
 * Builds an Excel export of a crawl's audit hints on top of a ClosedXML workbook base class. The
 * constructor loads the hint cache and takes the crawl's statistics, so derived exporters can then
 * call the protected sheet builders in any order. A summary sheet lists each hint with a count
 * read by reflection from the statistics object. Each per-hint sheet is built by running the
 * hint's predicates as a report query against the process database, probing once for a total and
 * then paging rows in until a row cap. Some sheets add example link or referrer columns from raw
 * SQL. A query error or exception sets one shared flag, which the base class reads through
 * ExportHadFailures.
 */
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using ClosedXML.Excel;
using Dapper;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Hints.Exporters
{
    /// <summary>
    /// Derived exporters choose which sections and hints to export by calling the protected Add*
    /// methods after construction.
    /// </summary>
    public abstract class HintsExporter : ExcelExporterBaseClosedXml
    {
        /// <summary>
        /// Set by every sheet builder on a null or errored probe result or on any exception. It is
        /// never cleared, so one failed hint marks the whole export as having failures.
        /// </summary>
        private bool _queryFailed;

        /// <summary>
        /// Only AddHintsSheet assigns this, to a fixed value, and only this class can set it.
        /// </summary>
        public string HintsSheetName { get; private set; }

        public long WebsiteAuditCrawlId { get; }
        public WebsiteAuditCrawl WebsiteAuditCrawl { get; }
        public IDatabaseSession ProcessDatabaseSession { get; }

        protected HintsClient HintsClient { get; }

        protected HintStatistics HintStatistics { get; }

        /// <summary>
        /// Lets the base class report a partial export when any hint query failed.
        /// </summary>
        protected override bool ExportHadFailures => _queryFailed;

        /// <summary>
        /// The hint cache is loaded here from the process database session. Every later call to
        /// FetchSectionHints, GetHintColumns or FetchAllHints goes through this same client.
        /// </summary>
        protected HintsExporter(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(logger)
        {
            WebsiteAuditCrawlId = websiteAuditCrawl.Id;
            WebsiteAuditCrawl = websiteAuditCrawl;
            ProcessDatabaseSession = databaseSession;

            HintsClient = new HintsClient(websiteAuditCrawl, LicenseType.Free);
            HintsClient.LoadCache(websiteAuditCrawl, databaseSession, LicenseType.Lite);
            
            // Taken once from the crawl. GetCount and HasProperty read this instance by
            // reflection.
            HintStatistics = websiteAuditCrawl.HintStatistics;
        }

        /// <summary>
        /// Writes headers in row 1 and one row per section hint that has a matching statistics
        /// property. rowNumber grows only when a row is written, so a skipped hint leaves no blank
        /// row.
        /// </summary>
        protected void AddHintsSheet(string sectionName)
        {
            HintsSheetName = "Hints";
            
            AddNewWorkSheet(sectionName + " Hints");
            AddColumnHeader("Total", 1);
            AddColumnHeader("Hint", 2);

            var rowNumber = 2;
            
            foreach (var hint in HintsClient.FetchSectionHints(sectionName))
            {
                if (HasProperty(hint.Id))
                {
                    // The count is looked up by the hint's GetHintId value, while the filter above
                    // checks the plain Id.
                    AddCellValue(rowNumber, 1, GetCount(hint.GetHintId()));
                    // Titles are HTML-decoded so entities such as &amp; appear as plain text in
                    // the cell.
                    AddCellValue(rowNumber, 2, HttpUtility.HtmlDecode(hint.Title));
                    rowNumber++;
                }
            }
        }

        /// <summary>
        /// Passing null for both the name and the indexability filter makes AddHintDatWithJoin name
        /// the sheet after the hint and query it unfiltered.
        /// </summary>
        protected void AddHintUrlsSheets(string sectionName)
        {
            foreach (var hint in HintsClient.FetchSectionHints(sectionName))
            {
                this.AddHintDatWithJoin(hint, null, null);
            }
        }
        
        /// <summary>
        /// Same as AddHintUrlsSheets but over the section's child hints.
        /// </summary>
        protected void AddChildHintUrlsSheets(string sectionName)
        {
            foreach (var hint in HintsClient.FetchSectionChildHints(sectionName))
            {
                this.AddHintDatWithJoin(hint, null, null);
            }
        }

        /// <summary>
        /// The sheet name is resolved in order: the argument, then hint.SheetName, then the
        /// HTML-decoded title. A non-null indexable adds a filter on IndexableStatus. Each result
        /// row can also carry example referrer or link columns.
        /// </summary>
        protected void AddHintDatWithJoin(Hint hint, string workSheetName = null, bool? indexable = null)
        {
            if (hint == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(workSheetName))
            {
                if (!string.IsNullOrEmpty(hint.SheetName))
                {
                    workSheetName = hint.SheetName;
                }
                else
                {
                    workSheetName = HttpUtility.HtmlDecode(hint.Title);
                }
            }

            // Names are cut to 30 characters to stay inside Excel's 31-character worksheet name
            // limit. A 45-character title keeps its first 30 characters.
            var sheetName = workSheetName.Length > 30 ? workSheetName[..30] : workSheetName;

            // An existing sheet with the exact same name ends the call before any query runs. Two
            // hints whose names share the first 30 characters produce only one sheet.
            if (ExcelFile.Worksheets.FirstOrDefault(s => s.Name.Equals(sheetName, StringComparison.Ordinal)) != null)
            {
                return;
            }

            try
            {
                var query =
                    new ReportQuerySettings<UrlResource>(WebsiteAuditCrawlId, WebsiteAuditCrawl.Settings,
                        ReportQueryType.All, false);

                // The predicates are copied into new objects, so the indexability edits below
                // change only this query and not the Hint's own predicate objects.
                var duplicateQueries = new List<Dalrotix.WebsiteAuditor.Reporting.Predicate>();
                foreach (var predicate in hint.Predicates)
                {
                    duplicateQueries.Add(new Dalrotix.WebsiteAuditor.Reporting.Predicate
                    {
                        ConditionOperator = predicate.ConditionOperator,
                        DataType = predicate.DataType,
                        Field = predicate.Field,
                        PredicateOperator = predicate.PredicateOperator,
                        Value = predicate.Value
                    });
                }

                // true means IndexableStatus equals Indexable, and false means it does not. Every
                // existing IndexableStatus predicate is rewritten this way. If none exists, one is
                // appended.
                if (indexable != null)
                {
                    var addIndexPredicate = false;
                    foreach (var predicate in duplicateQueries)
                    {
                        if (string.Equals(predicate.Field, "IndexableStatus", StringComparison.Ordinal))
                        {
                            predicate.Value = IndexableStatus.Indexable;
                            if (indexable.Value)
                            {
                                predicate.PredicateOperator = PredicateOperator.Equal;
                            }
                            else
                            {
                                predicate.PredicateOperator = PredicateOperator.DoesNotEqual;
                            }

                            addIndexPredicate = true;
                        }
                    }

                    if (!addIndexPredicate)
                    {
                        // The appended predicate leaves ConditionOperator at its default value.
                        var indexPredicate = new Dalrotix.WebsiteAuditor.Reporting.Predicate()
                        {
                            Field = "IndexableStatus",
                            Value = IndexableStatus.Indexable,
                            DataType = FieldDataType.Boolean
                        };

                        if (indexable.Value)
                        {
                            indexPredicate.PredicateOperator = PredicateOperator.Equal;
                        }
                        else
                        {
                            indexPredicate.PredicateOperator = PredicateOperator.DoesNotEqual;
                        }

                        duplicateQueries.Add(indexPredicate);
                    }
                }

                query.AddPredicates(duplicateQueries);
                query.AddSorts(hint.Sort);

                // Ensure we include the hint columns
                var columnList = new List<string>();
                columnList.AddRange(HintsClient.GetHintColumns(hint));
                if (columnList.HasItems())
                {
                    query.Columns = new List<ExplorerColumn>();

                    // Id and Url are forced to the front because the row loop skips Id and needs
                    // Url for example lookups. Distinct keeps the first occurrence, so hint
                    // columns ["Url","Title"] become ["Id","Url","Title"].
                    columnList.Insert(0, "Id");
                    columnList.Insert(1, "Url");
                    query.AddColumnsByName(columnList.Distinct(StringComparer.Ordinal).ToList());
                }
                
                // A probe of page 1 with size 1 gives Error, Total and Headers before any sheet is
                // created. A hint with no matching resources therefore gets no sheet at all.
                var results = ProcessDatabaseSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", query, 1, 1, false, false, false));

                if (results == null || !string.IsNullOrEmpty(results.Error))
                {
                    _queryFailed = true;
                    return;
                }

                if (results.Total == 0)
                {
                    return;
                }

                // The sheet is created only after the probe succeeds with rows, so a failure or an
                // empty result leaves the workbook unchanged.
                AddNewWorkSheet(sheetName);

                // Add headers
                var columnNumber = 1;
                // The headers come from the probe. Id and RowNumber get no column, and the other
                // headers fill columns from 1 onward in the order returned.
                foreach (string header in results.Headers)
                {
                    if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    AddColumnHeader(header, columnNumber);
                    columnNumber++;
                }

                // ShowResourceReferences takes precedence over ShowExampleLinks. The first adds 5
                // URL columns. The second adds 5 groups of 5 columns, which is 25 columns,
                // matching what AddExampleLinkingUrls writes per link.
                if (hint.ShowResourceReferences)
                {
                    for (var i = 0; i < 5; i++)
                    {
                        AddColumnHeader($"Example Ref {i + 1} URL", columnNumber);
                        columnNumber++;
                    }
                }
                else if (hint.ShowExampleLinks)
                {
                    for (var i = 0; i < 5; i++)
                    {
                        AddColumnHeader($"Example Link {i + 1} URL", columnNumber);
                        columnNumber++;
                        AddColumnHeader($"Example Link {i + 1} Text", columnNumber);
                        columnNumber++;
                        AddColumnHeader($"Example Link {i + 1} Nofollow", columnNumber);
                        columnNumber++;
                        AddColumnHeader($"Example Link {i + 1} Location", columnNumber);
                        columnNumber++;
                        AddColumnHeader($"Example Link {i + 1} Image", columnNumber);
                        columnNumber++;
                    }
                }

                // Fetch all rows
                var pageNumber = 1;
                var rowNumber = 2;

                while (true)
                {
                    var pageQuery = new ReportQuery<UrlResource>("UrlResource", query, pageNumber, PageSize, false, false, true);
                    var hintResults = ProcessDatabaseSession.QueryWithAttach(pageQuery);
                    if (!hintResults.Items.HasItems())
                    {
                        break;
                    }

                    foreach (var item in hintResults.Items)
                    {
                        // Items that are not dictionaries are skipped and use no row.
                        if (item is not IDictionary<string, object> row)
                        {
                            continue;
                        }

                        // Each row restarts at column 1. Id is skipped, so data cells line up with
                        // the Id-free headers, and the example cells continue right after the last
                        // data column.
                        columnNumber = 1;
                        var url = string.Empty;
                        foreach (var key in row.Keys)
                        {
                            if (string.Equals(key, "Id", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var value = row[key];
                            if (string.Equals(key, "Url", StringComparison.Ordinal))
                            {
                                url = value.ToString();
                            }

                            AddCellValue(rowNumber, columnNumber, value);
                            columnNumber++;
                        }

                        // The row's Url is hashed the same way the example queries expect their
                        // @UrlHash parameter to be hashed.
                        var urlHash = UriHelper.UriHash(url, false);

                        if (hint.ShowResourceReferences)
                        {
                            // Example cells go on the same row, to the right of the data.
                            // rowNumber still advances by exactly one below.
                            AddExampleReferencingUrls(ExcelFile, urlHash, rowNumber, columnNumber);
                        }
                        else if (hint.ShowExampleLinks)
                        {
                            AddExampleLinkingUrls(ExcelFile, urlHash, rowNumber, columnNumber);
                        }

                        rowNumber++;

                        // rowNumber starts at 2 and grows by one per written row, so the equality
                        // test fires exactly at the cap. With MaximumRowCount 1000, rows 2 to 999
                        // hold data, which is 998 rows.
                        if (MaximumRowCount == rowNumber)
                        {
                            break;
                        }
                    }

                    // Repeats the cap test so the break out of the item loop also ends paging.
                    if (MaximumRowCount == rowNumber)
                    {
                        break;
                    }

                    pageNumber++;
                }
            }
            catch
            {
                _queryFailed = true;
            }
        }

        /// <summary>
        /// Lists each matching resource and then up to 25 links whose parent is that resource. Each
        /// link goes on its own row in four link columns. The sheet name comes only from
        /// hint.SheetName. There is no existing-sheet check here, and the hint's predicates and
        /// columns are used as they are.
        /// </summary>
        private void AddLinkHintData(Hint hint)
        {
            if (hint == null)
            {
                return;
            }

            var workSheetName = hint.SheetName;

            var sheetName = workSheetName.Length > 30 ? workSheetName[..30] : workSheetName;

            try
            {
                var query =
                    new ReportQuerySettings<UrlResource>(WebsiteAuditCrawlId, WebsiteAuditCrawl.Settings,
                        ReportQueryType.All, false);

                // Ensure we include the hint columns
                var columnList = new List<string>();
                columnList.AddRange(HintsClient.GetHintColumns(hint));

                query.AddPredicates(hint.Predicates);
                query.AddSorts(hint.Sort);
                query.AddColumnsByName(columnList.Distinct(StringComparer.Ordinal).ToList());

                var results = ProcessDatabaseSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", query, 1, 1, false, false, false));

                if (results == null || !string.IsNullOrEmpty(results.Error))
                {
                    _queryFailed = true;
                    return;
                }

                if (results.Total == 0)
                {
                    return;
                }

                AddNewWorkSheet(sheetName);

                // Add headers
                var columnNumber = 1;
                foreach (string header in results.Headers)
                {
                    if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    AddColumnHeader(header, columnNumber);
                    columnNumber++;
                }

                // Four link headers follow the data headers. columnNumber is reset for every row,
                // so its value after the last header does not matter.
                AddColumnHeader("Example Link URL", columnNumber);
                columnNumber++;
                AddColumnHeader("Example Link Text", columnNumber);
                columnNumber++;
                AddColumnHeader("Example Link Nofollow", columnNumber);
                columnNumber++;
                AddColumnHeader("Example Link Location", columnNumber);

                // Fetch all rows
                var rowNumber = 2;
                var pageNumber = 1;

                while (true)
                {
                    var pageQuery = new ReportQuery<UrlResource>("UrlResource", query, pageNumber, PageSize, false, false, true);
                    var hintResults = ProcessDatabaseSession.QueryWithAttach(pageQuery);
                    if (!hintResults.Items.HasItems())
                    {
                        break;
                    }

                    foreach (var item in hintResults.Items)
                    {
                        if (item is not IDictionary<string, object> row)
                        {
                            continue;
                        }

                        columnNumber = 1;
                        // url stays null when the row has no Url key.
                        string url = null;
                        foreach (var key in row.Keys)
                        {
                            if (string.Equals(key, "Id", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var value = row[key];
                            if (string.Equals(key, "Url", StringComparison.Ordinal))
                            {
                                url = value.ToString();
                            }

                            AddCellValue(rowNumber, columnNumber, value);
                            columnNumber++;
                        }

                        // Selects the links whose parent is the current resource, joined to each
                        // link target's resource row. Only Url, Text, IsNofollow and InContent are
                        // written to the sheet.
                        const string sql = @"SELECT u.Url, l.Text, u.HttpStatus, u.HttpException, l.IsNofollow, l.InContent
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.UrlHash
                                      WHERE l.ParentUrlHash = @UrlHash
                                      ORDER BY u.Url";

                        var urlHash = UriHelper.UriHash(url, false);

                        // pageSize 25 with page 1 gives LIMIT 25 OFFSET 0, so at most 25 links are
                        // listed per resource.
                        var linkedUrls = Fetch(sql, 25, 1, new { UrlHash = urlHash });

                        // A resource with no links takes one row and gets no spacer row after it.
                        if (!linkedUrls.HasItems())
                        {
                            rowNumber++;
                            continue;
                        }

                        // Remembers the first column after the data so every link row writes into
                        // the same four columns.
                        var linkColumnNumber = columnNumber;
                        foreach (var link in linkedUrls)
                        {
                            // Each link takes its own row, in the same four example columns.
                            columnNumber = linkColumnNumber;
                            this.AddCellValue(rowNumber, columnNumber, link.Url);
                            columnNumber++;
                            this.AddCellValue(rowNumber, columnNumber, link.Text);
                            columnNumber++;
                            this.AddCellValue(rowNumber, columnNumber, link.IsNofollow == 1 ? "Yes" : "No");
                            columnNumber++;
                            this.AddCellValue(rowNumber, columnNumber, link.InContent == 1 ? "Content" : "Navigation");
                            // The first link shares the resource's row. A resource on row 2 with 3
                            // links fills rows 2 to 4 and leaves rowNumber at 5.
                            rowNumber++;

                            // The cap can also stop a resource's link list partway through.
                            if (rowNumber == MaximumRowCount)
                            {
                                break;
                            }
                        }

                        // Leaves one blank spacer row after a resource that had links. In the
                        // example above the next resource starts on row 6.
                        rowNumber++;

                        // The link loop can stop at the cap and the spacer row above then
                        // steps past it, so the cap is matched as reached or passed.
                        if (rowNumber >= MaximumRowCount)
                        {
                            break;
                        }
                    }

                    // Uses the same reached-or-passed test so paging ends together with the item
                    // loop.
                    if (rowNumber >= MaximumRowCount)
                    {
                        break;
                    }

                    pageNumber++;
                }
            }
            catch
            {
                _queryFailed = true;
            }
        }

        /// <summary>
        /// Writes the URL of each resource linking to urlHash across one row, starting at
        /// columnNumber. It returns rowNumber + 1 when there are none and rowNumber unchanged
        /// otherwise.
        /// </summary>
        private int AddExampleReferencingUrls(XLWorkbook excelFile, long urlHash, int rowNumber, int columnNumber)
        {
            var referencingUrls = ProcessDatabaseSession.Query(new FetchUrlsLinkingToResourceQuery(urlHash));

            if (!referencingUrls.HasItems())
            {
                rowNumber++;
                return rowNumber;
            }

            foreach (var link in referencingUrls)
            {
                AddCellValue(rowNumber, columnNumber, link.Url);
                columnNumber++;
            }

            return rowNumber;
        }

        /// <summary>
        /// Writes up to five pages linking to urlHash as groups of URL, text, nofollow, location
        /// and image cells across one row. The returned row follows the same rule as
        /// AddExampleReferencingUrls.
        /// </summary>
        private int AddExampleLinkingUrls(XLWorkbook excelFile, long urlHash, int rowNumber, int columnNumber)
        {
            string referencingUrlsSql;
            // Crawls with major version below 3 match links on l.UrlHash and read text from Link
            // directly. Later crawls match on l.HrefHash and read text from LinkText through
            // TextHash.
            if (WebsiteAuditCrawl.VersionMajor < 3)
            {
                // Grouping by parent page and text collapses repeated links from one page with the
                // same text into one example.
                referencingUrlsSql = @"SELECT u.Url, l.Text, l.IsNofollow, l.InContent, l.IsImage
                                      FROM UrlResource u
                                      LEFT JOIN Link l on l.ParentUrlHash = u.UrlHash
                                      WHERE l.UrlHash = @UrlHash
                                      GROUP BY l.ParentUrlHash, l.Text
                                      ORDER BY u.Url";
            }
            else
            {
                referencingUrlsSql = @"SELECT u.Url, LinkText.Text, l.IsNofollow, l.InContent, l.IsImage
                                      FROM UrlResource u
                                      LEFT JOIN Link l on l.ParentUrlHash = u.UrlHash
                                      LEFT JOIN LinkText ON l.TextHash = LinkText.TextHash
                                      WHERE l.HrefHash = @UrlHash
                                      GROUP BY l.ParentUrlHash, LinkText.Text
                                      ORDER BY u.Url";
            }

            // Page 0 makes Fetch omit OFFSET, so this is LIMIT 5 from the start. That matches the
            // five example groups in the headers.
            var referencingUrls = Fetch(referencingUrlsSql, 5, 0, new { UrlHash = urlHash });

            if (!referencingUrls.HasItems())
            {
                rowNumber++;
                return rowNumber;
            }

            foreach (var link in referencingUrls)
            {
                AddCellValue(excelFile, string.Empty, rowNumber, columnNumber, link.Url);
                columnNumber++;
                AddCellValue(excelFile, string.Empty, rowNumber, columnNumber, link.Text);
                columnNumber++;
                // Only a value equal to 1 shows Yes, Content or Yes. Any other value shows the
                // second label.
                AddCellValue(excelFile, string.Empty, rowNumber, columnNumber, link.IsNofollow == 1 ? "Yes" : "No");
                columnNumber++;
                AddCellValue(excelFile, string.Empty, rowNumber, columnNumber, link.InContent == 1 ? "Content" : "Navigation");
                columnNumber++;
                AddCellValue(excelFile, string.Empty, rowNumber, columnNumber, link.IsImage == 1 ? "Yes" : "No");
                columnNumber++;
            }

            return rowNumber;
        }

        /// <summary>
        /// Finds the hint by exact ordinal Id among all hints. An unknown id writes nothing and
        /// does not mark a failure.
        /// </summary>
        protected void AddHintUrlsSheet(string hintId, string workSheetName)
        {
            var hint = HintsClient.FetchAllHints(this.ProcessDatabaseSession as IProcessDatabaseSession).FirstOrDefault(h => string.Equals(h.Id, hintId, StringComparison.Ordinal));

            if (hint == null)
            {
                return;
            }

            this.AddHintUrlsSheet(hint, workSheetName);
        }

        /// <summary>
        /// Writes a plain data sheet with no example columns. The name falls back to hint.SheetName
        /// only, and there is no existing-sheet check before the sheet is added.
        /// </summary>
        protected void AddHintUrlsSheet(Hint hint, string workSheetName = null)
        {
            if (hint == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(workSheetName))
            {
                workSheetName = hint.SheetName;
            }

            var sheetName = workSheetName.Length > 30 ? workSheetName[..30] : workSheetName;

            try
            {
                var query =
                    new ReportQuerySettings<UrlResource>(WebsiteAuditCrawlId, WebsiteAuditCrawl.Settings,
                        ReportQueryType.All, false);

                // Ensure we include the hint columns
                var columnList = new List<string>();
                columnList.AddRange(HintsClient.GetHintColumns(hint));

                query.AddPredicates(hint.Predicates);
                query.AddSorts(hint.Sort);
                query.AddColumnsByName(columnList.Distinct(StringComparer.Ordinal).ToList());

                var results = ProcessDatabaseSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", query, 1, 1, false, false, false));

                if (results == null || !string.IsNullOrEmpty(results.Error))
                {
                    _queryFailed = true;
                    return;
                }

                if (results.Total == 0)
                {
                    return;
                }

                // As in the other builders, the sheet is created only after the probe reports
                // rows.
                AddNewWorkSheet(sheetName);

                // Fetch all rows
                var rowNumber = 2;
                var pageNumber = 1;
                // Headers here come from the first non-empty data page rather than the probe. This
                // flag makes sure they are written only once.
                var firstBufferRun = false;

                while (true)
                {
                    var pageQuery = new ReportQuery<UrlResource>("UrlResource", query, pageNumber, PageSize, false, false, true);
                    var hintResults = ProcessDatabaseSession.QueryWithAttach(pageQuery);
                    if (!hintResults.Items.HasItems())
                    {
                        break;
                    }

                    var columnNumber = 1;
                    if (!firstBufferRun)
                    {
                        // Add headers
                        foreach (string header in hintResults.Headers)
                        {
                            if (header.Equals("Id", StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            AddColumnHeader(header, columnNumber);
                            columnNumber++;
                        }

                        firstBufferRun = true;
                    }

                    foreach (var item in hintResults.Items)
                    {
                        if (item is not IDictionary<string, object> row)
                        {
                            continue;
                        }

                        columnNumber = 1;
                        foreach (var key in row.Keys)
                        {
                            if (string.Equals(key, "Id", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var value = row[key];

                            AddCellValue(rowNumber, columnNumber, value);
                            columnNumber++;
                        }

                        rowNumber++;

                        // Uses the same exact-equality cap as AddHintDatWithJoin, one row per
                        // resource starting at row 2.
                        if (MaximumRowCount == rowNumber)
                        {
                            break;
                        }
                    }

                    if (MaximumRowCount == rowNumber)
                    {
                        break;
                    }

                    pageNumber++;
                }
            }
            catch
            {
                _queryFailed = true;
            }
        }

        /// <summary>
        /// Reads the HintStatistics property whose name equals hintId on the runtime type. A
        /// missing property, a null value or any exception returns 0. A boxed value that is not an
        /// int makes the unboxing cast throw, so it also returns 0.
        /// </summary>
        protected int GetCount(string hintId)
        {
            try
            {
                var type = HintStatistics.GetType();
                if (type.GetProperty(hintId) == null)
                {
                    return 0;
                }

                var value = type.GetProperty(hintId).GetValue(HintStatistics);
                if (value == null)
                {
                    return 0;
                }

                return (int) value;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses the same reflection lookup as GetCount, so only hints that have a statistics
        /// property get a summary row.
        /// </summary>
        protected bool HasProperty(string hintId)
        {
            return HintStatistics.GetType().GetProperty(hintId) != null;
        }

        protected IEnumerable<dynamic> Fetch(string sql, int pageSize, int pageNumber, object param = null)
        {
            return ProcessDatabaseSession.Query(delegate (IDbConnection connection, IDbTransaction transaction)
            {
                var offSetStatement = string.Empty;
                // A page of 0 or less omits OFFSET. Page n skips (n - 1) * pageSize rows, so
                // pageSize 25 on page 3 gives LIMIT 25 OFFSET 50.
                if (pageNumber > 0)
                {
                    var offset = (pageNumber - 1) * pageSize;
                    offSetStatement = $"OFFSET {offset}";
                }

                // Only the integer limit and offset are spliced into the text, and LIMIT comes
                // before OFFSET as this SQL dialect requires.
                var paginatedSql = $"{sql} LIMIT {pageSize} {offSetStatement}";

                return connection.Query(paginatedSql, param);
            });
        }
    }
}
