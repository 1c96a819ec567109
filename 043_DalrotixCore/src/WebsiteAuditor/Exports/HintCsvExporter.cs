/*
 * Builds a CSV export of the URLs matched by a hint's filters and stores it in the crawl's data
 * directory under a file name made from the site host and the hint id. Generate returns the path
 * at once, with a short replay of progress events, if that file already exists, and otherwise runs
 * Export. Export copies the hint's predicates, sort and columns into a report query, writes one
 * header row, then pages through UrlResource rows, optionally adding example referencing URLs or
 * example links per row. Progress is reported through the public action fields, and _filePath, set
 * by Generate, is shared state that every write step depends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    public class HintCsvExporter
    {
        private readonly ILogger _logger;
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly IProcessDatabaseSession _databaseSession;
        /// <summary>
        /// Set by Generate before any export step runs; Export(Hint) and AddHintDatWithJoin write
        /// to whatever path it holds, so calling them without Generate first leaves it null.
        /// </summary>
        private string _filePath;

        public bool IsCancelled { get; private set; }
        public Action Started;
        public Action Finished;
        /// <summary>
        /// Receives a percentage; the export path sends 5 first, then computed values from
        /// SendMessage, then 100.
        /// </summary>
        public Action<int> Update;
        public Action<string> Errored;
        /// <summary>
        /// Arguments are the message, the percentage, the processed count and the total, in the
        /// order SendMessage passes them.
        /// </summary>
        public Action<string, int, int, int> UpdateMessage;
        /// <summary>
        /// Number of rows fetched per page when streaming UrlResource rows into the file.
        /// </summary>
        protected const int PageSize = 100000;
        protected const int MaximumRowCount = 1048570;

        public HintCsvExporter(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession)
        {
            _logger = logger.ForContext(GetType());
            _websiteAuditCrawl = websiteAuditCrawl;
            _databaseSession = databaseSession;
        }

        /// <summary>
        /// Reuses an existing file for the same crawl and hint, and otherwise builds a new one; a
        /// failure while checking is only logged, so the code falls through to a fresh export.
        /// </summary>
        internal string Generate(Hint hint)
        {
            _filePath = GenerateExportsHintsFilePath(_websiteAuditCrawl, hint);
            try
            {
                if (IsExportAlreadyGenerated(_filePath))
                {
                    return SendFile(_filePath);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to check for an existing hint export {WebsiteAuditCrawlId}",
                    _websiteAuditCrawl.Id);
            }

            return Export(hint);
        }

        /// <summary>
        /// Any exception from the inner steps is dropped so Finished still fires, and the stored
        /// path is returned whether or not a file was written.
        /// </summary>
        internal string Export(Hint hint)
        {
            Export(() =>
            {
                try
                {
                    SendMessage("Fetching Hints", 1, 2);
                    AddHintDatWithJoin(hint);
                    SendMessage("Completed Section Hints Export", 2, 2);
                }
                catch
                {
                    // ignored
                }
            });

            return _filePath;
        }

        /// <summary>
        /// A null hint writes nothing. When indexable is given, the IndexableStatus filter is
        /// forced to match it: true keeps only Indexable URLs, false keeps everything else.
        /// </summary>
        protected void AddHintDatWithJoin(Hint? hint, bool? indexable = null)
        {
            if (hint == null)
            {
                return;
            }

            try
            {
                var query = new ReportQuerySettings<UrlResource>(_websiteAuditCrawl.Id,
                    _websiteAuditCrawl.Settings, ReportQueryType.All, false);
                // The hint's predicates are copied into new objects, so the indexable rewrite
                // below changes only this query and not the hint.
                var predicates = new List<Predicate>();
                foreach (var predicate in hint.Predicates)
                {
                    predicates.Add(new Predicate
                    {
                        ConditionOperator = predicate.ConditionOperator,
                        DataType = predicate.DataType,
                        Field = predicate.Field,
                        PredicateOperator = predicate.PredicateOperator,
                        Value = predicate.Value
                    });
                }

                //If indexable is set we should make sure we are using the correct predicates
                if (indexable != null)
                { //Need to make sure we have the recommended predicate
                    bool indexableFound = false;
                    foreach (var predicate in predicates)
                    {
                        if (string.Equals(predicate.Field, nameof(UrlResource.IndexableStatus), StringComparison.Ordinal))
                        { //We should make sure we are only using indexable urls
                            predicate.Value = IndexableStatus.Indexable;
                            if ((bool)indexable)
                            {
                                predicate.PredicateOperator = PredicateOperator.Equal;
                            }
                            else
                            {
                                predicate.PredicateOperator = PredicateOperator.DoesNotEqual;
                            }

                            indexableFound = true;
                        }
                    }

                    // No IndexableStatus filter was present, so one is added as an Integer
                    // comparison against Indexable, e.g. indexable = false gives IndexableStatus
                    // DoesNotEqual Indexable.
                    if (!indexableFound)
                    {
                        var indexablePredicate =
                            new Predicate
                            {
                                Field = nameof(UrlResource.IndexableStatus),
                                Value = IndexableStatus.Indexable,
                                DataType = FieldDataType.Integer
                            };
                        if ((bool)indexable)
                        {
                            indexablePredicate.PredicateOperator = PredicateOperator.Equal;
                        }
                        else
                        {
                            indexablePredicate.PredicateOperator = PredicateOperator.DoesNotEqual;
                        }

                        predicates.Add(indexablePredicate);
                    }
                }

                query.AddPredicates(predicates);
                query.AddSorts(hint.Sort);

                var columns = new List<string>();
                columns.AddRange(HintsClient.GetHintColumns(hint));
                // Without hint columns the query keeps its default columns; with them, Id and Url
                // are put first and Distinct drops later repeats, so a hint column list of Url,
                // Title gives Id, Url, Title.
                if (columns.HasItems())
                {
                    query.Columns = new List<ExplorerColumn>();
                    columns.Insert(0, nameof(UrlResource.Id));
                    columns.Insert(1, nameof(UrlResource.Url));
                    query.AddColumnsByName(columns.Distinct(StringComparer.Ordinal).ToList());
                }

                var table = "UrlResource";
                // Page 1 with size 1 is fetched only for its header names, to test for any match,
                // and for Total, which becomes the denominator of the progress percentages.
                var results = _databaseSession.QueryWithAttach(new ReportQuery<UrlResource>(table, query, 1, 1, false, false, true));
                using (var fs = new FileStream(_filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                using (var bs = new BufferedStream(fs))
                using (var writer = new StreamWriter(bs, Encoding.UTF8, 512))
                {
                    // With no matching rows the file holds a single explanatory line instead of a
                    // header.
                    if (!results.Items.HasItems())
                    {
                        writer.Write("There is no URL data available for this hint");
                        return;
                    }

                    // Id, RowNumber and UrlHash are internal columns left out of the CSV; each
                    // kept header is quoted and followed by a comma, so the row ends with a
                    // trailing comma.
                    foreach (var header in results.Headers)
                    {
                        if (header.Equals(nameof(UrlResource.Id), StringComparison.Ordinal) || header.Equals("RowNumber", StringComparison.Ordinal) ||
                            header.Equals(nameof(UrlResource.UrlHash), StringComparison.Ordinal))
                        {
                            continue;
                        }

                        writer.Write("\"");
                        writer.Write($"{header}");
                        writer.Write("\"");
                        writer.Write(",");
                    }

                    //Now add the headers for the resource references
                    if (hint.ShowResourceReferences)
                    {
                        // Five reference columns are named, matching the most that the referencing
                        // query is expected to return; rows with fewer examples simply have fewer
                        // cells.
                        for (int i = 0; i < 5; i++)
                        {
                            writer.Write($"\"Example Ref {i + 1} URL\"");
                            writer.Write(",");
                        }
                    }
                    else if (hint.ShowExampleLinks)
                    {
                        // Each example link writes five cells (URL, text, nofollow, location,
                        // image), and the header names five columns per link to match.
                        for (int i = 0; i < 5; i++)
                        {
                            writer.Write($"\"Example Link {i + 1} URL\",\"Example Link {i + 1} Text\",\"Example Link {i + 1} Nofollow\",\"Example Link {i + 1} Location\",\"Example Link {i + 1} Image\"");
                            writer.Write(",");
                        }
                    }

                    writer.Write(Environment.NewLine);
                    // Pages are numbered from 1 and the loop stops at the first empty page, so
                    // with 250000 matches and PageSize 100000 it reads pages 1 to 3 and stops on
                    // page 4.
                    int counter = 1;
                    var numberCompleted = 0;
                    while (true)
                    {
                        var pagedResults =
                            _databaseSession.QueryWithAttach(new ReportQuery<UrlResource>(table, query, counter,
                                PageSize, false, false, true));
                        if (!pagedResults.Items.HasItems())
                        {
                            break;
                        }

                        foreach (var item in pagedResults.Items)
                        {
                            numberCompleted++;
                            // numberCompleted counts rows across all pages, so the percentage
                            // grows over the whole export, not just per page.
                            SendMessage("Adding URLs to Export", numberCompleted, results.Total);
                            var row = item as IDictionary<string, object>;
                            if (row == null)
                            {
                                break;
                            }

                            // The Url cell is kept so its hash can look up example references or
                            // links for this row after its cells are written.
                            string url = null;
                            foreach (var key in row.Keys)
                            {
                                // Id, RowNumber and UrlHash are skipped so each row's cells match
                                // the header row, which also leaves out Id, RowNumber and UrlHash; if a new
                                // internal column is added to the query it must be skipped in both
                                // places or the columns shift.
                                if (string.Equals(key, nameof(UrlResource.Id), StringComparison.Ordinal) || string.Equals(key, "RowNumber", StringComparison.Ordinal) ||
                                    string.Equals(key, nameof(UrlResource.UrlHash), StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                var value = row[key];
                                if (string.Equals(key, nameof(UrlResource.Url), StringComparison.Ordinal))
                                {
                                    url = value.ToString();
                                }

                                // Null becomes an empty cell; strings are quoted with any double
                                // quote turned into a single quote so the value cannot end the
                                // quoted cell; other types are written unquoted.
                                if (value == null)
                                {
                                    writer.Write(string.Empty);
                                }
                                else if (typeof(string) == value.GetType())
                                {
                                    writer.Write("\"");
                                    writer.Write(value.ToString().Replace("\"", "'"));
                                    writer.Write("\"");
                                }
                                else
                                {
                                    writer.Write(value);
                                }

                                writer.Write(",");
                            }

                            // Reference columns take priority over example links when a hint sets
                            // both, matching the header choice above.
                            var urlHash = UriHelper.UriHash(url);
                            if (hint.ShowResourceReferences)
                            {
                                AddExampleReferencingUrls(writer, urlHash);
                            }
                            else if (hint.ShowExampleLinks)
                            {
                                AddExampleLinkingUrls(writer, urlHash);
                            }

                            writer.Write(Environment.NewLine);
                        }

                        counter++;
                    }

                    writer.Flush();
                    bs.Flush();
                    fs.Flush();
                }
            }
            catch (Exception e)
            {
                // The partial file is deleted so the next Generate call does not find it and hand
                // back an incomplete export.
                _logger.Error(e, "Failed to export hint {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
            }
        }

        /// <summary>
        /// Writes one quoted, comma-terminated cell per URL returned for the resource whose hash is
        /// given, adding nothing when there are none.
        /// </summary>
        private void AddExampleReferencingUrls(TextWriter writer, long urlHash)
        {
            var exampleReferencingUrls =
                _databaseSession.Query(new FetchUrlsLinkingToResourceQuery(urlHash));
            if (!exampleReferencingUrls.HasItems())
            {
                return;
            }

            foreach (var exampleReferencingUrl in exampleReferencingUrls)
            {
                writer.Write("\"");
                writer.Write(exampleReferencingUrl.Url.Replace("\"", "'"));
                writer.Write("\"");
                writer.Write(",");
            }
        }

        /// <summary>
        /// Writes up to five example links pointing at the URL hash, five cells each, in the same
        /// order as the Example Link header columns.
        /// </summary>
        private void AddExampleLinkingUrls(TextWriter writer, long urlHash)
        {
            // Grouping by parent URL and anchor text yields one example per linking page and text,
            // and ordering by Href keeps the chosen five stable.
            var sql = @"SELECT l.Href AS Url, l.AnchorText AS Text, l.IsNofollow, l.Location, l.IsImage
                                      FROM Link l
                                      WHERE l.HrefHash = @UrlHash
                                      GROUP BY l.ParentUrlHash, l.AnchorText
                                      ORDER BY l.Href";
            // Page number 0 means no OFFSET, so Fetch appends only LIMIT 5 to this query.
            var examples = Fetch(sql, 5, 0, new { UrlHash = urlHash });
            if (!examples.HasItems())
            {
                return;
            } 
            foreach (var example in examples)
            {
                writer.Write("\"");
                writer.Write(example.Url.Replace("\"", "'"));
                writer.Write("\"");
                writer.Write(",");
                writer.Write("\"");
                writer.Write(example.Text.Replace("\"", "'"));
                writer.Write("\"");
                writer.Write(",");
                writer.Write("\"");
                // IsNofollow and IsImage print Yes only for 1; Location prints Content for 0 and
                // Navigation for any other value.
                writer.Write(example.IsNofollow == 1 ? "Yes" : "No");
                writer.Write("\"");
                writer.Write(",");
                writer.Write("\"");
                writer.Write(example.Location == 0 ? "Content" : "Navigation");
                writer.Write("\"");
                writer.Write(",");
                writer.Write("\"");
                writer.Write(example.IsImage == 1 ? "Yes" : "No");
                writer.Write("\"");
                writer.Write(",");
            }
        }

        /// <summary>
        ///     Runs the export.
        ///     Fires Started and Finished actions
        /// </summary>
        protected void Export(Action doExport)
        {
            // Order is Started, 5 percent, the work, 100 percent, Finished; Update(100) and
            // Finished are skipped only if doExport throws.
            Started?.Invoke();

            Update?.Invoke(5);
            doExport();
            Update?.Invoke(100);

            Finished?.Invoke();
        }

        /// <summary>
        /// Replays Started, 10, 40, 70, 100 and Finished with 200 ms waits for a file that already
        /// exists, so listeners see the same event sequence as a real export.
        /// </summary>
        private string SendFile( string filePath)
        {
            try
            {
                Task.Delay(200).Wait();
                Started?.Invoke();

                Update?.Invoke(10);
                Task.Delay(200).Wait();
                Update?.Invoke(40);
                Task.Delay(200).Wait();
                Update?.Invoke(70);
                Task.Delay(200).Wait();
                Update?.Invoke(100);

                Finished?.Invoke();
            }
            catch (OperationCanceledException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            return filePath;
        }

        /// <summary>
        /// Turns a count into a whole percentage by truncation, e.g. 250 of 1000 gives 25 and 1 of
        /// 3 gives 33; a zero count or total gives 0.
        /// </summary>
        protected void SendMessage(string message, int processed, int total)
        {
            // When the count passes the total, progress is held at 99 and both counts are reported
            // as the total, so listeners never see more than 100 percent from this method.
            if (processed > total)
            {
                Update?.Invoke(99);
                UpdateMessage?.Invoke(message, 99, total, total);
            }
            else
            {
                int percentComplete = 0;
                if (processed > 0 && total > 0)
                {
                    percentComplete = (int)(((decimal)processed / (decimal)total) * 100);
                }
                Update?.Invoke(percentComplete);
                UpdateMessage?.Invoke(message, percentComplete, processed, total);
            }
        }

        private static bool IsExportAlreadyGenerated(string exportFilePath)
        {
            return File.Exists(exportFilePath);
        }

        /// <summary>
        /// Puts hint exports under exports/hints in the crawl's data directory and uses the
        /// lowercased hint id, so the same crawl and hint always map to the same file.
        /// </summary>
        public static string GenerateExportsHintsFilePath(WebsiteAuditCrawl websiteAuditCrawl, Hint hint)
        {
            var path = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "exports", "hints");
            return GenerateFilePath(path, websiteAuditCrawl.Url, hint.Id.ToLower());
        }

        /// <summary>
        /// Creates the directory if needed and names the file from the host with dots replaced by
        /// underscores, e.g. host a.b.c and export name x give a_b_c_x.csv.
        /// </summary>
        public static string GenerateFilePath(string dataDirectoryPath, string url, string exportName)
        {
            var websiteDomain = UriHelper.TryCreate(url);

            DirectoryManager.CreateDirectory(dataDirectoryPath, null);

            var filePath = Path.Combine(dataDirectoryPath, $"{websiteDomain.Host.Replace(".", "_")}_{exportName}.csv");

            return filePath;
        }

        /// <summary>
        /// Appends LIMIT and, for page numbers above 0, an OFFSET of (pageNumber - 1) * pageSize,
        /// e.g. page 3 with size 5 gives LIMIT 5 OFFSET 10.
        /// </summary>
        protected IEnumerable<dynamic> Fetch(string sql, int pageSize, int pageNumber, object param = null)
        {
            return _databaseSession.Query(
                (connection, transaction) =>
                {
                    var offset = string.Empty;
                    if (pageNumber > 0)
                    {
                        var start = (pageNumber - 1) * pageSize;
                        offset = $"OFFSET {start}";
                    }

                    var query = $"{sql} LIMIT {pageSize} {offset}";
                    return connection.Query(query, param);
                });
        }

        /// <summary>
        /// Throws OperationCanceledException in the caller; inside SendFile's event callbacks this
        /// is caught and ends the replay.
        /// </summary>
        public static void Cancel()
        {
            throw new OperationCanceledException();
        }
    }
}
