/*
 * Writes crawl report rows into a worksheet through the base class's AddNewWorkSheet, AddCellValue
 * and Save, either from a typed report query or from raw SQL. GenerateQueryExport and
 * GenerateSqlExport pick a file path and wrap the matching Export*Data method in a local function
 * that tags failures with the crawl id. They hand that function to the base Export and return the
 * path. Each data method first runs a one-row query to learn the total and the header columns,
 * then pages through the rest, writing one sheet row per result dictionary. Started, Update and
 * Finished are raised around the work, and every export shares the crawl and database session
 * given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports
{
    /// <summary>
    /// T is the report row type; its name and the query settings are passed into every
    /// ReportQuery&lt;T&gt; built here.
    /// </summary>
    public class Exporter<T> : ExcelExporterBaseClosedXml
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly ProcessDatabaseSession _databaseSession;

        /// <summary>
        /// Both dependencies are stored as given; exports read the crawl's Id and Settings and run
        /// every query through this session.
        /// </summary>
        public Exporter(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, ProcessDatabaseSession databaseSession)
            : base(logger)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _databaseSession = databaseSession;
        }

        /// <summary>
        /// The path is stored on settings.FilePath before exporting so ExportQueryData can save to
        /// it, and the same path is returned whether or not a file was saved.
        /// </summary>
        public string GenerateQueryExport(ExporterSettings<T> settings)
        {
            // The default name is a 14-digit local timestamp formatted with the invariant culture.
            var name = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (settings.Name.IsNotNullOrEmpty())
            {
                // Without a hint id the timestamp is appended, so Name "Links" gives
                // "Links_<timestamp>". With a hint id the timestamp is dropped: "Links" becomes
                // "Links_filtered" when Filtered is set and stays "Links" otherwise, so repeated
                // exports reuse one name.
                if (settings.HintId.IsNullOrWhiteSpace())
                {
                    name = $"{settings.Name}_{name}";
                }
                else
                {
                    name = $"{settings.Name}{(settings.Filtered ? "_filtered" : null)}";
                }
            }

            var filePath = GenerateTempFilePath(DalrotixConfig.TempDirectory, _websiteAuditCrawl, name);
            settings.FilePath = filePath;

            // The local function captures settings so the base Export can run it without
            // arguments; a failure gets the crawl id in its Data dictionary and is rethrown with
            // throw; so the original stack trace is kept.
            void ExportFunc()
            {
                try
                {
                    ExportQueryData(settings);
                }
                catch (Exception e)
                {
                    e.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawl.Id;
                    throw;
                }
            }

            Export(ExportFunc);
            return filePath;
        }

        /// <summary>
        /// Pages through UrlResource by Id range, writing from sheet row 2 down until the data runs
        /// out or the sheet reaches MaximumRowCount.
        /// </summary>
        private void ExportQueryData(ExporterSettings<T> settings)
        {
            Started?.Invoke();

            var type = typeof(T);
            // Page 1 with size 1 only yields the total and the result columns used for the header,
            // without loading the data.
            var result = _databaseSession.QueryWithAttach<ReportQueryResults>(new ReportQuery<T>(type.Name, settings.ReportQuerySettings, 1, 1));

            // With no rows, an empty workbook is saved only if the query reported no error; on
            // error no file is written.
            if (result.Total == 0)
            {
                if (string.IsNullOrEmpty(result.Error))
                {
                    Save(settings.FilePath);
                }
                return;
            }

            // Get max id, so we can use this to page our query and prevent the DB timing out with
            // complex queries.
            var max = _databaseSession.Query(
                (connection, trans) =>
                connection.ExecuteScalar<int>(@"SELECT MAX(Id) FROM UrlResource")
                );

            // Each page spans 10000 Id values, not 10000 rows, so a page can come back short or
            // empty.
            var pageSize = 10000;
            decimal percent;

            // Progress is set to 1, the thread is blocked for one second, then progress moves to 4
            // before the sheet is created.
            Update?.Invoke(1);
            Task.Delay(1000).Wait();

            Update?.Invoke(4);
            AddNewWorkSheet(settings.Name);

            // Data rows start at sheet row 2, below this header.
            AddHeaderForReportQueryResults(result);

            // these are for indexing loops
            var i = 2;
            // from and to bound the Id range of each page; i is the next sheet row and j counts
            // rows for the progress figure.
            var from = 1;
            var to = pageSize;

            // this is for counting lines processed (percent)
            var j = 2;

            // This is set after the one-row query above, so only the paged queries carry the
            // crawl's compressed-link option.
            settings.ReportQuerySettings.CompressLinks = _websiteAuditCrawl.Settings.DoCompressedLinkAnalysis;

            while (true)
            {
                // Copies keep this page's bounds for the end checks after from and to move on.
                var from1 = from;
                var to1 = to;
                var data = _databaseSession.QueryWithAttach<ReportQueryResults>(
                    new ReportQuery<T>(settings.ReportQuerySettings, from1, to1));

                // The next page starts at the previous upper bound, e.g. 1..10000, then
                // 10000..20000, then 20000..30000.
                from = to;
                to = from + pageSize;

                // An empty page ends the export only once its upper bound has reached the largest
                // Id, since later ranges may still hold rows; with max 25000 an empty 20000..30000
                // page stops, while an empty 10000..20000 page does not.
                if (!data.Items.HasItems())
                {
                    if (to1 >= max)
                    {
                        break;
                    }

                    continue;
                }

                // Add to Excel
                foreach (var item in data.Items)
                {
                    j++;
                    var col = 1;

                    // A row that is not a dictionary stops writing the rest of this page; j has
                    // already been counted for it.
                    if (!(item is IDictionary<string, object> dictionary))
                    {
                        break;
                    }

                    foreach (var key in dictionary.Keys)
                    {
                        // Id, RowNumber and UrlHash are left out, so the remaining keys fill
                        // columns 1, 2, 3 and so on in the dictionary's key order.
                        if (!string.Equals(key, "Id", StringComparison.Ordinal)
                            && !string.Equals(key, "RowNumber", StringComparison.Ordinal)
                            && !string.Equals(key, "UrlHash", StringComparison.Ordinal))
                        {
                            AddCellValue(i, col, dictionary[key]);
                            col++;
                        }
                    }

                    percent = 0;

                    if (j > 2)
                    {
                        // Rows counted over the total, e.g. j 502 of 1000 gives 50.2, reported as
                        // 50.
                        percent = ((decimal)j / result.Total) * 100;
                    }

                    // Kept below 98 so progress only reaches 100 after Save.
                    if (percent < 98)
                    {
                        Update?.Invoke(Convert.ToInt32(Math.Round(percent, 0)));
                    }

                    i++;

                    // Reaching the base class's MaximumRowCount stops this page, and the check
                    // after the loop then ends the export.
                    if (i == MaximumRowCount)
                    {
                        break;
                    }
                }

                // break out if we have reached MaximumRowCount or this is the last page
                if (i == MaximumRowCount)
                {
                    break;
                }
                // A non-empty page whose upper bound passed the largest Id is the last one; with
                // max 25000, page 20000..30000 ends here.
                if (to1 > max)
                {
                    break;
                }
            }

            Save(settings.FilePath);

            // 100 is reported only after the file is saved, followed by Finished.
            Update?.Invoke(100);
            Finished?.Invoke();
        }

        internal override string Export(string fileSavePath)
        {
            return null;
        }

        /// <summary>
        /// Not an export path of this class either: it needs query settings or SQL, so its exports
        /// go through GenerateQueryExport and GenerateSqlExport.
        /// </summary>
        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            throw new NotSupportedException("Exporter<T> exports through GenerateQueryExport or GenerateSqlExport.");
        }

        /// <summary>
        /// Uses a "urls_" name with a timestamp; failures get the crawl id tagged and are rethrown
        /// as in GenerateQueryExport.
        /// </summary>
        public string GenerateSqlExport(string sql, ReportQueryType reportQueryType = ReportQueryType.All)
        {
            var filePath = GenerateFilePath(_websiteAuditCrawl, $"urls_{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}");

            void ExportFunc()
            {
                try
                {
                    ExportSqlData(filePath, sql, reportQueryType);
                }
                catch (Exception e)
                {
                    e.Data["WebsiteAuditCrawlId"] = _websiteAuditCrawl.Id;
                    throw;
                }
            }

            Export(ExportFunc);
            return filePath;
        }

        /// <summary>
        /// Pages by page number and the base PageSize rather than by Id, stops at the first empty
        /// page, and applies no row cap.
        /// </summary>
        public void ExportSqlData(string filePath, string sql, ReportQueryType reportQueryType = ReportQueryType.All)
        {
            Started?.Invoke();
            // Page 1 with size 1 only yields the total and the header columns.
            var result = _databaseSession.QueryWithAttach<ReportQueryResults>(
                new ReportQuery<T>(_websiteAuditCrawl.Id, sql, reportQueryType, 1, 1)
            );

            var total = result.Total;
            // Integer division, so 2500 rows with a page size of 1000 give 2.
            var totalPages = total / PageSize;

            if (total == 0)
            {
                if (string.IsNullOrEmpty(result.Error))
                {
                    Save(filePath);
                }
                return;
            }

            AddNewWorkSheet("URLs");

            Update?.Invoke(5);

            AddHeaderForReportQueryResults(result);

            // these are for indexing loops
            var i = 2;
            var pageNumber = 1;

            decimal percent;

            while (true)
            {
                var data = _databaseSession.QueryWithAttach<ReportQueryResults>(
                    new ReportQuery<T>(_websiteAuditCrawl.Id, sql, reportQueryType, pageNumber, PageSize)
                );

                // The first page with no items ends the export.
                if (!data.Items.HasItems())
                {
                    break;
                }

                // Add to Excel
                foreach (var item in data.Items)
                {
                    var col = 1;

                    // A row that is not a dictionary stops writing the rest of this page.
                    if (!(item is IDictionary<string, object> dictionary))
                    {
                        break;
                    }

                    foreach (var key in dictionary.Keys)
                    {
                        if (!string.Equals(key, "Id", StringComparison.Ordinal)
                            && !string.Equals(key, "RowNumber", StringComparison.Ordinal)
                            && !string.Equals(key, "UrlHash", StringComparison.Ordinal))
                        {
                            AddCellValue(i, col, dictionary[key]);
                            col++;
                        }
                    }

                    i++;
                }

                percent = 0;

                // From page 3 on, progress is completed pages over totalPages: page 3 of 10 gives
                // 2 / 10 * 100 = 20, while pages 1 and 2 report 0.
                if (pageNumber > 2)
                {
                    percent = (decimal) (pageNumber - 1) / totalPages * 100;
                }

                // Kept below 95 so the final 100 comes only after Save.
                if (percent < 95)
                {
                    Update?.Invoke(Convert.ToInt32(Math.Round(percent, 0)));
                }

                pageNumber++;
            }

            Save(filePath);

            Update?.Invoke(100);
            Finished?.Invoke();
        }

        /// <summary>
        /// Flattens column groups depth-first: each group's own columns come before those of its
        /// subgroups, in list order.
        /// </summary>
        private static List<ExplorerColumn> GetColumns(List<ExplorerColumnGroup> groups)
        {
            var columns = new List<ExplorerColumn>();

            if (groups.HasItems())
            {
                foreach (var group in groups)
                {
                    if (group.Columns.HasItems())
                    {
                        columns.AddRange(group.Columns);
                    }

                    columns.AddRange(GetColumns(group.SubGroups));
                }
            }


            return columns;
        }
    }
}
