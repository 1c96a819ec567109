/*
 * Serves a grid that lists a crawl's URL records. The two POST routes bind an ExplorerRequest and
 * call GetWebsiteAuditCrawlAndCreateDatabaseSession before GetQueryResults, which queries through
 * ProcessDatabaseSession. GetReportQuerySettings turns the request into ReportQuerySettings, first
 * merging in a hint's sorts, join, predicates and columns when a hint id is present, and it
 * changes the request object in place along the way. QueryCount returns only the total, while
 * Query also returns pre-rendered HTML table rows, built one cell per result key, plus the
 * settings' column names. Two GET routes return fixed JSON lists for the master and sub filter
 * drop-downs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Nancy;
using Nancy.Json;
using Nancy.ModelBinding;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Logging;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.Data;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    /// <summary>
    /// Nancy module with no fields of its own. The per-crawl database session and the logger come
    /// from BaseModule, and every handler works only from the bound request and its locals.
    /// </summary>
    internal class ClusterizedExplorerModule : BaseModule
    {
        /// <summary>
        /// Passes the "ClusterizedExplorer" name through to BaseModule along with the session and
        /// logger, then registers the four handlers by route name.
        /// </summary>
        public ClusterizedExplorerModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "ClusterizedExplorer")
		{
			// The setting is static on Nancy.Json, so it lifts the serializer's length limit for
			// every module in the process. Query returns all rendered rows of a page in one JSON
			// body.
			JsonSettings.MaxJsonLength = Int32.MaxValue;

            // Binds an ExplorerRequest and answers with {total} only. It runs the same query path
            // as Query with a page size of one.
            Post["QueryCount"] = QueryCount;
            
            // Binds an ExplorerRequest and answers with HTML row strings, the total, and the
            // column property names.
            Post["Query"] = Query;

            // The two option routes take no input besides the "option" query value read by
            // GetSubFilterOptions.
            Get["GetMasterFilterOptions"] = GetMasterFilterOptions;
            Get["GetSubFilterOptions"] = GetSubFilterOptions;
        }
        #region QueryCount
        
        /// <summary>
        /// Builds the settings first, then runs one of two queries: a settings-driven ReportQuery
        /// over "UrlResource" when the request carries no SQL, or a query built from the request's
        /// own SQL, crawl id and Type. Both use the request's page number and page size. When a
        /// result comes back, the settings and the resolved hint are attached to it, because Query
        /// reads Settings.Columns and Hint from the result afterwards.
        /// </summary>
        internal ReportQueryResults GetQueryResults(ExplorerRequest explorerRequest,
            WebsiteAuditCrawl websiteAuditCrawl)
        {
            ReportQueryResults reportQueryResult = null;

            Hint hint;         

            // This call must come before the branch below. It rewrites explorerRequest.Type, Sort,
            // Predicates and Columns, and the SQL branch passes explorerRequest.Type straight into
            // its query.
            var reportQuerySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out hint);

            // An empty or null Sql string selects the settings-driven query. Any other value
            // selects the SQL branch, which ignores the settings except for attaching them to the
            // result.
            if (explorerRequest.Sql.IsNullOrEmpty())
            {
                reportQueryResult =
                    ProcessDatabaseSession.Query(
                        new ReportQuery<UrlResource>("UrlResource", reportQuerySettings, explorerRequest.PageNumber,
                            explorerRequest.PageSize,
                            true, false));
            }
            else
            {
                reportQueryResult = ProcessDatabaseSession.Query(
                    new ReportQuery<UrlResource>(explorerRequest.WebsiteAuditCrawlId, explorerRequest.Sql, explorerRequest.Type, explorerRequest.PageNumber,
                        explorerRequest.PageSize, true));
            }

            // Settings and Hint are attached only to a non-null result. A null result goes back to
            // the caller unchanged.
            if (reportQueryResult != null)
            {
                reportQueryResult.Settings = reportQuerySettings;
                reportQueryResult.Hint = hint;
            }

            return reportQueryResult;
        }

        /// <summary>
        /// Folds an optional hint into the request, then derives the query settings from the merged
        /// request. The hint's values fill gaps but mostly do not override the client: request
        /// sorts come first, request predicates win on a field clash, and hint columns are used
        /// only when asked for or when the client sent none. The hint, or null when HintId is
        /// empty, is returned through the out parameter so callers can attach it to results.
        /// </summary>
        public static ReportQuerySettings<UrlResource> GetReportQuerySettings(ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl, out Hint hint)
        {
            List<string> columns = new List<string>();
            hint = null;

            // All hint merging happens inside this block. Without a HintId the request passes
            // through as sent, apart from the Type fallback and the defaults further down.
            if (explorerRequest.HintId.IsNotNullOrEmpty())
            {
                var hintsClient = new HintsClient(websiteAuditCrawl);
                hint = hintsClient.Get(explorerRequest.HintId);

                // Request sorts keep priority because hint sorts are appended after them. For
                // example, request [Title asc] plus hint [Url asc] gives [Title asc, Url asc].
                // When the request has no sorts, the hint's list is used as is.
                if (hint.Sort.HasItems())
                {
                    if (explorerRequest.Sort.HasItems())
                    {
                        explorerRequest.Sort.AddRange(hint.Sort);
                    }
                    else
                    {
                        explorerRequest.Sort = hint.Sort;
                    }
                }

                // A hint join replaces any join from the client and turns Distinct on. The hint
                // can still set Distinct explicitly, in which case its value is used instead of
                // the forced true.
                if (hint.Join != null && hint.Join.HasValue)
                {
                    explorerRequest.Join = hint.Join;
                    explorerRequest.Distinct = true;

                    if (hint.Distinct != null && hint.Distinct.HasValue)
                    {
                        explorerRequest.Distinct = hint.Distinct.Value;
                    }
                }

                // When the client sent no predicates, the hint's list is taken whole. Otherwise
                // each hint predicate is added only if no client predicate uses the same Field, so
                // the client's filter wins on conflicts.
                if (explorerRequest.Predicates == null)
                {
                    explorerRequest.Predicates = hint.Predicates;
                }
                else
                {
                    foreach (var predicate in hint.Predicates)
                    {
                        // The flag becomes true when the field is already present, and a true flag
                        // means the hint predicate is skipped. Example: client has HttpStatus,
                        // hint has HttpStatus and UrlType, so only the hint's UrlType predicate is
                        // added.
                        var add = false;

                        foreach (var explorerPredicate in explorerRequest.Predicates)
                        {
                            if (predicate.Field == explorerPredicate.Field)
                            {
                                add = true;
                            }
                        }

                        if (!add)
                        {
                            explorerRequest.Predicates.Add(predicate);
                        }
                    }
                }

                // The scope is taken from the UrlType predicate's value by case-insensitive
                // substring, tested in the order Resource, Internal, External, and the first match
                // wins. Example: "ExternalUrls" gives External. With no UrlType predicate the `?.`
                // yields a null int, and null > -1 is false, so every test fails.
                var urlTypePredicate = explorerRequest.Predicates.FirstOrDefault(p => p.Field == "UrlType");

                if (urlTypePredicate?.Value.ToString().IndexOf("Resource", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Resources;
                }
                else if (urlTypePredicate?.Value.ToString().IndexOf("Internal", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Internal;
                }
                else if (urlTypePredicate?.Value.ToString().IndexOf("External", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.External;
                }
                else
                {
                    // Within the hint branch Type always ends up set, falling back to All when
                    // nothing matched. The None check below therefore never fires after a hint was
                    // applied.
                    explorerRequest.Type = ReportQueryType.All;
                }

                // Hint columns are used when the client asks to keep them, or when the client
                // neither changed the column set nor sent any columns. They come first, so they
                // lead the final column order.
                if (explorerRequest.KeepHintColumns || (!explorerRequest.UpdatedColumns && !explorerRequest.Columns.HasItems()))
                {
                    var hintColumns = HintsClient.GetHintColumns(hint);
                    if (hintColumns.HasItems())
                    {
                        columns.AddRange(hintColumns);
                    }
                }

                if (columns.HasItems())
                {
                    // and get the table columns to show

                    columns.AddRange(columns);
                }

                if (explorerRequest.Columns.HasItems())
                {
                    // and get the table columns to show
                    columns.AddRange(explorerRequest.Columns);
                }
                // Distinct removes the repeated names the appends above can produce, for example a
                // column named by both the hint and the client, so each column is requested once.
                explorerRequest.Columns = columns.Distinct().ToList();
            }

            // This path runs only when no hint set the Type. It uses the same ordered substring
            // test as above but has no All fallback, so without a match Type stays None.
            if (explorerRequest.Type == ReportQueryType.None)
            {
                var urlTypePredicate = explorerRequest.Predicates.FirstOrDefault(p => p.Field == "UrlType");

                if (urlTypePredicate?.Value.ToString().IndexOf("Resource", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Resources;
                }
                else if (urlTypePredicate?.Value.ToString().IndexOf("Internal", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Internal;
                }
                else if (urlTypePredicate?.Value.ToString().IndexOf("External", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.External;
                }
            }

            // A null column list becomes an empty one so the Count check and AddColumnsByName
            // below always get a list.
            if (!explorerRequest.Columns.HasItems())
            {
                explorerRequest.Columns = new List<string>();
            }

            // True only when no columns were requested at all. The settings constructor receives
            // this alongside the crawl id, the crawl's international-analysis flag and the
            // resolved Type.
            bool ignoreColumns = explorerRequest.Columns.Count == 0;

            var reportQuerySettings = new ReportQuerySettings<UrlResource>(websiteAuditCrawl.Id, websiteAuditCrawl.Settings.DoInternationalAnalysis, explorerRequest.Type, ignoreColumns);

            // The display flags are copied from the hint only when a hint was resolved. Otherwise
            // they keep whatever the settings constructor gave them.
            if (hint != null)
            {
                reportQuerySettings.ShowExampleLinks = hint.ShowExampleLinks;
                reportQuerySettings.ShowResourceReferences = hint.ShowResourceReferences;
            }

            if (explorerRequest.Rule != null)
            {
                reportQuerySettings.AddRule(explorerRequest.Rule);
            }

            // This runs before AddColumnsByName at the end, so whatever it does to the column list
            // happens before the requested columns are added.
            if (explorerRequest.UpdatedColumns)
            {
                reportQuerySettings.ResetColumns();
            }

            reportQuerySettings.AddPredicates(explorerRequest.Predicates);


            // When neither the client nor the hint supplied a sort, results are ordered by Url
            // ascending, which keeps page contents stable from one request to the next.
            if (!explorerRequest.Sort.HasItems())
            {
                explorerRequest.Sort = new List<Sort>()
                {
                    new Sort() {Field = "Url", Operator = SortOperator.Asc}
                };
            }

            reportQuerySettings.AddSorts(explorerRequest.Sort);

            // Join and Distinct here already reflect any override made by the hint above.
            reportQuerySettings.Join = explorerRequest.Join;
            reportQuerySettings.Distinct = explorerRequest.Distinct;

            reportQuerySettings.AddColumnsByName(explorerRequest.Columns);

            return reportQuerySettings;
        }

        /// <summary>
        /// Count-only endpoint. It forces a one-row page so the query still computes Total without
        /// rendering much. Any exception from binding, crawl lookup or the query is caught, and a
        /// query that reports an Error also leaves total at 0. Either way the reply is HTTP 200
        /// with {total}, so callers cannot tell a failure from an empty result by status.
        /// </summary>
        public Response QueryCount(object o)
        {
            int total = 0;

            try
            {
                var explorerRequest = this.Bind<ExplorerRequest>();

                explorerRequest.PageIndex = 1;
                explorerRequest.PageSize = 1;

                // Opens the crawl's database session before GetQueryResults, which queries through
                // ProcessDatabaseSession.
                WebsiteAuditCrawl websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

                var reportQueryResult = GetQueryResults(explorerRequest, websiteAuditCrawl);

                if (reportQueryResult.Error.IsNullOrEmpty())
                {
                    total = reportQueryResult.Total;
                }
            }
            catch
            {
            }

            return Response.AsJson(new { total }, HttpStatusCode.OK);
        }
        #endregion

        #region Query
        /// <summary>
        /// Main grid endpoint. Binding and the crawl lookup sit outside the try, so exceptions
        /// there propagate to Nancy, while failures after that become an empty JSON reply with
        /// status 200. A query Error is shown as a single table row carrying the message instead.
        /// </summary>
        public Response Query(object o)
        {
            var explorerRequest = this.Bind<ExplorerRequest>();

            WebsiteAuditCrawl websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            ReportQueryResults reportQueryResult;

            try
            {
                reportQueryResult = GetQueryResults(explorerRequest, websiteAuditCrawl);

                // The error reply keeps the normal rows/total shape, and its one row spans a
                // single cell, so the grid can display it like data.
                if (reportQueryResult.Error.IsNotNullOrEmpty())
                {
                    return Response.AsJson(new
                    {
                        message = reportQueryResult.Error,
                        rows = new[]
                        {
                            $"<tr><td><strong>There was an error processing your data:</strong> {reportQueryResult.Error}</td></tr>"
                        },
                        total = 0,
                        inProduct = string.Empty
                    }, HttpStatusCode.OK);
                }

                // Column descriptors for the URL table use the alias "u". The switch adds the
                // joined table's columns under their own alias: "r" for resources, "a" for the
                // UrlWappalyzerApplication table, "gsc" for GoogleSearchConsoleData, plus a
                // "p.Url" column for the parent-joined resource case.
                var tableColumns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);

                // Join is read from the request after GetReportQuerySettings ran, so it is the
                // hint's join whenever a hint supplied one.
                if (explorerRequest.Join != null && explorerRequest.Join.HasValue)
                {
                    switch (explorerRequest.Join.Value)
                    {
                        case TableJoin.ResourceByParent:
                        case TableJoin.ResourceByUrl:
                        case TableJoin.ResourceByUrlWithParent:
                            var columns = DataBuilder.Columns<Resource>("r", ReportUrlScope.All);
                            tableColumns.AddRange(columns);

                            if (explorerRequest.Join == TableJoin.ResourceByUrlWithParent)
                            {
                                tableColumns.Add(new Column {DisplayName = "Parent URL", PropertyName = "p.Url"});
                            }

                            break;
                        case TableJoin.WappalyzerApplication:
                            var waColumns = DataBuilder.Columns<UrlWappalyzerApplication>("a", ReportUrlScope.All);
                            tableColumns.AddRange(waColumns);
                            break;
                        case TableJoin.GoogleSearchConsole:
                            var gscColumns = DataBuilder.Columns<GoogleSearchConsoleData>("gsc", ReportUrlScope.All);
                            tableColumns.AddRange(gscColumns);
                            break;
                    }
                }

                var rows = new List<string>();

                // With no items, rows stays an empty list and the reply still carries the total
                // and columns.
                if (reportQueryResult.Items.HasItems())
                {
                    // Build rows
                    BuildTableRows(
                        reportQueryResult.Hint,
                        reportQueryResult,
                        rows,
                        explorerRequest,
                        websiteAuditCrawl);
                }

                // The column list comes from the settings attached in GetQueryResults, so it names
                // what was requested, in the settings' order, not the keys of each rendered row.
                var results = new
                {
                    rows,
                    reportQueryResult.Total,
                    columns = reportQueryResult.Settings.Columns.Select(c => c.PropertyName)
                };

                // Runs once, after all row strings are built and before the response object is
                // serialized.
                GCManager.ForceFullMemoryCollection();
                return Response.AsJson(results, HttpStatusCode.OK);                
            }
            catch 
            {
                // Here rows is an empty string rather than an array, and inProduct is included as
                // in the error reply.
                return Response.AsJson(new
                {
                    rows = string.Empty,
                    total = 0,
                    inProduct = string.Empty
                }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Renders each result record as one HTML &lt;tr&gt; string and appends it to rows. It
        /// follows the same cell rules as BuildTableRows, but it writes URL and plain cell text
        /// with only quotes and braces replaced by numeric entities, instead of full HTML encoding.
        /// It also forces a full memory collection after every row.
        /// </summary>
        private static void BuildTableRowsData(Hint hint, ReportQueryResults results, List<string> rows, ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            // A key for HttpStatus, UrlType or ContentType is rendered only when the settings'
            // column list names it, bare or with the "u." prefix. Otherwise such a key is skipped
            // even when the record carries it.
            var containsHttpStatusColumn = results.Columns.Any(c => c == "HttpStatus" || c == "u.HttpStatus");
            var containsUrlType = results.Columns.Any(c => c == "UrlType" || c == "u.UrlType");
            var containsContentType = results.Columns.Any(c => c == "ContentType" || c == "u.ContentType");

            bool isAMPHint = hint?.Section == "AMP";

            foreach (var item in results.Items)
            {
                try
                {
                    // Records that are not string-keyed dictionaries are skipped without output.
                    // Any exception for a record, such as a missing Url or Id, is caught by the
                    // outer try and drops the whole row.
                    var iItem = item as IDictionary<string, object>;
                    if (iItem != null)
                    {
                        var row = new StringBuilder();
                        // Double quotes and curly braces become numeric entities so the URL can
                        // sit inside double-quoted attributes below. The URL-encoded form is used
                        // for the validator links.
                        var url = iItem["Url"].ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
                        var encodedTestUrl = System.Web.HttpUtility.UrlEncode(url);

                        var uri = UriUtilities.Create(url);
                        var urlHashObject = iItem["UrlHash"];

                        // The `out var` declared in the condition stays in scope after the if.
                        // When UrlHash is null, TryParse never runs, and the body assigns the
                        // fallback hash computed from the full URL, so urlHashValue is always set
                        // before the View links use it.
                        if (urlHashObject == null || !long.TryParse(urlHashObject.ToString(), out var urlHashValue))
                        {
                            urlHashValue = uri.ToFullUrl().GetInt64HashCode();
                        }

                        int urlId = Convert.ToInt32(iItem["Id"]);

                        int.TryParse((string)iItem["HttpStatus"], out var httpStatus);

                        // Each row carries the record Id in data-id, and the hint id in data-hint
                        // when a hint was resolved.
                        row.Append($"<tr data-id=\"{urlId}\"");
                        if (hint != null)
                        {
                            row.Append($" data-hint=\"{hint.Id}\"");
                        }
                        row.Append(">");

                        // Cells follow the record's key order, so column order in the HTML matches
                        // the order of keys in each result record.
                        foreach (var column in iItem.Keys)
                        {
                            // An exception while rendering one cell, for example GetType on a null
                            // value, drops only that cell, so that row ends up with one fewer
                            // <td>.
                            try
                            {
                                if (column == "Id" || column == "UrlHash")
                                {
                                    continue;
                                }

                                if (!containsContentType && column == "ContentType")
                                {
                                    continue;
                                }

                                if (!containsUrlType && column == "UrlType")
                                {
                                    continue;
                                }

                                if (!containsHttpStatusColumn && column == "HttpStatus")
                                {
                                    continue;
                                }

                                var value = iItem[column];
                                var columnType = value.GetType();
                                var cellValue = value.ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");

                                // The Url cell always becomes the first-column layout. With links
                                // disabled it shows a lock icon chosen from the scheme plus plain
                                // text. Otherwise it shows a context-menu button and, for hints, a
                                // details button. Text longer than 99 characters is cut to its
                                // first 100, and the full URL stays in the title attribute.
                                if (column == "Url")
                                {
                                    row.Append("<td class=\"first-column url url-column\" width=\"500\">");
                                    row.Append("<div class=\"contain\">");
                                    if (explorerRequest.DisableLinks)
                                    {
                                        // Any scheme ending in "s" counts as secure. For example
                                        // "https" gets the green lock and "http" gets the red open
                                        // lock.
                                        if (uri.Scheme.EndsWith("s"))
                                        {
                                            row.Append(@"<i class=""green lock icon"" title=""Secure - HTTPS""></i>");
                                        }
                                        else
                                        {
                                            row.Append(@"<i class=""red unlock alternate icon"" title=""Not Secure - HTTP""></i>");
                                        }

                                        row.Append($"<span title=\"{url}\">");
                                        if (url.Length < 100)
                                        {
                                            row.Append(url);
                                        }
                                        else
                                        {
                                            row.Append(url.Substring(0, 100));
                                        }
                                        row.Append("</span>");
                                    }
                                    else
                                    {
                                        row.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label\"><i class=\"sidebar icon\"></i></span></a>");

                                        // A hint's own URL card directive takes precedence. Only
                                        // when it has none but defines a ViewSourceRegex does the
                                        // button use the generic "hint-viewsource" directive.
                                        if (hint != null && hint.UrlCardDirective.IsNotNullOrEmpty())
                                        {
                                            row.Append("<a class=\"custom-url-card\" data-directive=\"" + hint.UrlCardDirective + "\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                        }
                                        else if (hint != null && hint.ViewSourceRegex.IsNotNullOrEmpty())
                                        {
                                            row.Append("<a class=\"custom-url-card\" data-directive=\"hint-viewsource\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                        }
                                        row.Append($"<span class=\"row-url\" title=\"{url}\">");
                                        if (url.Length < 100)
                                        {
                                            row.Append(url);
                                        }
                                        else
                                        {
                                            row.Append(url.Substring(0, 100));
                                        }
                                        row.Append("</span>");
                                    }

                                    row.Append("</div>");
                                    row.Append("</td>");
                                    continue;
                                }
                                
                                if (!explorerRequest.DisableLinks && !string.IsNullOrWhiteSpace(cellValue) && cellValue != "Not Set")
                                {
                                    if (cellValue.StartsWith("https://") || cellValue.StartsWith("http://"))
                                    {
                                        row.Append(
                                            $"<td class=\"url-column\"><div class=\"contain\"><span title=\"{HttpUtility.UrlEncode(cellValue)}\" class=\"truncated-url\" data-url='{cellValue}'>");
                                        if (cellValue.Length < 100)
                                        {
                                            row.Append(cellValue);
                                        }
                                        else
                                        {
                                            row.Append(cellValue.Substring(0, 100));
                                        }

                                        row.Append("</span></div></td>");
                                        continue;
                                    }
                                }

                                string containsHintParam;
                                
                                // The length check comes before the column-specific rules, so any
                                // value over 85 characters, even a Title or a percentage, is shown
                                // as its first 85 characters plus "..." with the full HTML-encoded
                                // text in data-content. Example: a 120-character title shows 85
                                // characters, while a 60-character title reaches the Title rule
                                // below.
                                if (cellValue.Length > 85)
                                {
                                    var shortName = cellValue.Substring(0, 85);
                                    var shortNameUrlLink = $@"<span class=""ui flowing"" data-content=""{System.Web.HttpUtility.HtmlEncode(cellValue)}""><i class=""unhide icon""></i>{System.Web.HttpUtility.HtmlEncode(shortName)}...</span>";
                                    row.Append($"<td class=\"\">{shortNameUrlLink}</td>");
                                    continue;
                                }

                                // Title, meta description and H1 text are HTML-encoded because
                                // they are page content taken from crawled sites.
                                if (column == "Title" || column == "MetaDescription" || column == "Header1")
                                {
                                    row.Append($"<td class=\"\">{HttpUtility.HtmlEncode(cellValue)}</td>");
                                    continue;
                                }

                                // The Protocol icon is chosen from the row's URL scheme, not from
                                // the cell's own text, which is written after the icon unchanged.
                                if (column == "Protocol")
                                {
                                    row.Append("<td>");
                                    if (uri.Scheme.EndsWith("s"))
                                    {
                                        row.Append(@"<i class=""green lock icon"" title=""Secure - HTTPS""></i>");
                                    }
                                    else
                                    {
                                        row.Append(@"<i class=""red unlock alternate icon"" title=""Not Secure - HTTP""></i>");
                                    }
                                    row.Append(cellValue + "</td>");
                                    continue;
                                }

                                // Any column whose name contains "percent", in any case, gets a
                                // "%" suffix. For example a value of 45 renders as "45%", while
                                // the placeholders Not Set, None and Not Found are shown without
                                // it.
                                if (column.IndexOf("percent", StringComparison.InvariantCultureIgnoreCase) > -1)
                                {
                                    if (cellValue == "Not Set" || cellValue == "None" || cellValue == "Not Found")
                                    {
                                        row.Append("<td class=\"\" >" + cellValue + "</td>");
                                    }
                                    else
                                    {
                                        row.Append("<td class=\"\" >" + cellValue + "%</td>");
                                    }
                                    continue;
                                }

                                // When the request came from a hint, the hint id is carried into
                                // the resource-reference link so the linked list can keep the
                                // hint. For example HintId "X" gives "&hint=X".
                                containsHintParam = string.Empty;
                                if (explorerRequest.HintId.IsNotNullOrEmpty())
                                {
                                    containsHintParam = "&hint=" + explorerRequest.HintId;
                                }

                                // Link cells are built only for meaningful values. Empty, "Not
                                // Set" and "0" fall through to plain rendering, so a zero count
                                // never gets a View button.
                                if (!string.IsNullOrWhiteSpace(cellValue) && cellValue != "Not Set" && cellValue != "0")
                                {
                                    // The link filters the resource list by this row's URL hash,
                                    // which is why the hash fallback above matters. It is offered
                                    // only when the crawl ran resource analysis.
                                    if (!explorerRequest.DisableLinks && column == "IncomingResourceReferences" && websiteAuditCrawl.Settings.DoResourceAnalysis)
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated\" href='#/reports/filtered-url-list?resourceParentUrlHash={urlHashValue}{containsHintParam}'><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "AccessibilityViolations")
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated custom-url-card\" data-directive=\"accessibility\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    // The image link also needs resource analysis and always
                                    // applies the UrlImagesFilter hint, whatever hint the grid
                                    // itself uses.
                                    if (!explorerRequest.DisableLinks && column == "ImageCount" && websiteAuditCrawl.Settings.DoResourceAnalysis)
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated\" href='#/reports/resource-url-list?parentUrlHash={urlHashValue}&hint=UrlImagesFilter'><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "InternalInlinkUrlCount")
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <span class=\"right floated\">");
                                        row.Append("</span></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "ImagesWithoutAltText")
                                    {
                                        row.Append($"<td><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated custom-url-card\" data-directive=\"imageswithoutalttext\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    // AmpErrors gets a View button only when the value parses as
                                    // an integer above zero. A non-numeric value parses to 0 and
                                    // falls through to plain rendering.
                                    if (!explorerRequest.DisableLinks && column == "AmpErrors")
                                    {
                                        int.TryParse(cellValue, out var errors);
                                        if (errors > 0)
                                        {
                                            row.Append($"<td><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated custom-url-card\" data-directive=\"ampvalidation\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                            continue;
                                        }
                                    }

                                    // The row URL, URL-encoded, is passed to the page's openUrl
                                    // handler so an external HTML validator checks that page. The
                                    // CSS case below does the same with a CSS validator.
                                    if (!explorerRequest.DisableLinks && column == "ValidHtml")
                                    {
                                        row.Append($@"<td><span class=""clear""><span class=""left floated"">{cellValue}</span> <a class=""right floated"" ng-click=""openUrl('https://validator.w3.org/nu/?doc={encodedTestUrl}')""><span class=""ui basic horizontal label""><i class=""fab fa-html5""></i> Validate</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "CssValid")
                                    {
                                        row.Append($@"<td><span class=""clear""><span class=""left floated"">{cellValue}</span> <a class=""right floated"" ng-click=""openUrl('https://jigsaw.w3.org/css-validator/validator?uri={encodedTestUrl}')""><span class=""ui basic horizontal label""><i class=""fab fa-css3-alt""></i> Validate</span></a></span></td>");
                                        continue;
                                    }
                                }

                                // The "Not Set" placeholder is relabeled "Not Found" for the
                                // listed search-console and analytics metrics, and kept as "Not
                                // Set" for every other column.
                                if (cellValue == "Not Set")
                                {
                                    switch (column)
                                    {
                                        case "MobileClicks":
                                        case "MobileCtr":
                                        case "MobileImpressions":
                                        case "MobilePosition":
                                        case "TabletClicks":
                                        case "TabletCtr":
                                        case "TabletImpressions":
                                        case "TabletPosition":
                                        case "DesktopClicks":
                                        case "DesktopCtr":
                                        case "DesktopImpressions":
                                        case "DesktopPosition":
                                        case "TotalClicks":
                                        case "TotalImpressions":
                                        case "AverageCtr":
                                        case "AveragePosition":
                                        case "Pageviews":
                                        case "Users":
                                        case "Sessions":
                                        case "PageviewsPerSession":
                                        case "UniquePageviews":
                                        case "BounceRate":
                                        case "AvgTimeOnPage":
                                        case "GoalConversionRateAll":
                                        case "GoalCompletionsAll":
                                        case "EntranceRate":
                                            row.Append("<td class=\"\">Not Found</td>");
                                            break;
                                        default:
                                            row.Append("<td class=\"\">Not Set</td>");
                                            break;
                                    }
                                }
                                else if (column == "Ctr")
                                {
                                    decimal.TryParse(cellValue, out decimal ctr);
                                    var newCtr = Math.Round(ctr * 100, 2, MidpointRounding.AwayFromZero);
                                    row.Append($"<td class=\"\">{newCtr}%</td>");
                                }
                                else if (column.EndsWith("Size") || column.EndsWith("Bytes"))
                                {
                                    decimal.TryParse(cellValue, out decimal size);
                                    var newSize = Math.Round(size, 0, MidpointRounding.AwayFromZero);
                                    row.Append($"<td class=\"\">{(int) newSize}</td>");
                                }
                                else if (column == "Position" || columnType == typeof(decimal))
                                {
                                    decimal.TryParse(cellValue, out decimal pos);
                                    var newPos = Math.Round(pos, 2, MidpointRounding.AwayFromZero);
                                    row.Append($"<td class=\"\">{newPos}</td>");
                                }
                                else
                                {
                                    // Any other value is written as it stands after the quote and
                                    // brace replacement, with no further HTML encoding.
                                    row.Append("<td class=\"\">" + cellValue + "</td>");
                                }
                            }
                            catch
                            {
                                
                            }
                        }

                        // Each finished row is added as one string. The builder is cleared, and a
                        // full collection is forced before the next record.
                        row.Append("</tr>");
                        rows.Add(row.ToString());
                        row.Clear();

                        GCManager.ForceFullMemoryCollection();
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Renders each result record as one HTML &lt;tr&gt; string and appends it to rows, used by
        /// Query. Cell rules match BuildTableRowsData, but URL text, URL-valued cells and the
        /// fallback cell are HTML-encoded from their raw values through EncodeCell, and no
        /// collection is forced per row. The outer try drops a whole record on failure, and the
        /// inner try drops a single cell.
        /// </summary>
        private static void BuildTableRows(Hint hint, ReportQueryResults results, List<string> rows, ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var containsHttpStatusColumn = results.Columns.Any(c => c == "HttpStatus" || c == "u.HttpStatus");
            var containsUrlType = results.Columns.Any(c => c == "UrlType" || c == "u.UrlType");
            var containsContentType = results.Columns.Any(c => c == "ContentType" || c == "u.ContentType");

            bool isAMPHint = hint?.Section == "AMP";

            foreach (var item in results.Items)
            {
                try
                {
                    var iItem = item as IDictionary<string, object>;
                    if (iItem != null)
                    {
                        var row = new StringBuilder();
                        // The quote- and brace-replaced url still feeds the validator links and
                        // UriUtilities.Create, while the Url cell itself is built from rawUrl
                        // below.
                        var url = iItem["Url"].ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
                        var encodedTestUrl = System.Web.HttpUtility.UrlEncode(url);

                        var uri = UriUtilities.Create(url);
                        var urlHashObject = iItem["UrlHash"];

                        // As in the other builder, the fallback hash from the full URL is used
                        // when UrlHash is null or not a long, so the resource links always get a
                        // value.
                        if (urlHashObject == null || !long.TryParse(urlHashObject.ToString(), out var urlHashValue))
                        {
                            urlHashValue = uri.ToFullUrl().GetInt64HashCode();
                        }

                        var urlId = Convert.ToInt32(iItem["Id"]);

                        int.TryParse((string) iItem["HttpStatus"], out var httpStatus);

                        row.Append($"<tr data-id=\"{urlId}\"");
                        if (hint != null)
                        {
                            row.Append($" data-hint=\"{hint.Id}\"");
                        }

                        row.Append(">");
                        // The unescaped URL is kept so the cell can be encoded once with
                        // EncodeCell, instead of encoding text that already holds numeric
                        // entities.
                        var rawUrl = iItem["Url"].ToString();

                        foreach (var column in iItem.Keys)
                        {
                            try
                            {
                                if (column == "Id" || column == "UrlHash")
                                {
                                    continue;
                                }

                                if (!containsContentType && column == "ContentType")
                                {
                                    continue;
                                }

                                if (!containsUrlType && column == "UrlType")
                                {
                                    continue;
                                }

                                if (!containsHttpStatusColumn && column == "HttpStatus")
                                {
                                    continue;
                                }

                                var value = iItem[column];
                                var columnType = value.GetType();
                                var cellValue = value.ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");

                                if (column == "Url")
                                {
                                    row.Append("<td class=\"first-column url url-column\" width=\"500\">");
                                    row.Append("<div class=\"contain\">");
                                    if (explorerRequest.DisableLinks)
                                    {
                                        if (uri.Scheme.EndsWith("s"))
                                        {
                                            row.Append(@"<i class=""green lock icon"" title=""Secure - HTTPS""></i>");
                                        }
                                        else
                                        {
                                            row.Append(@"<i class=""red unlock alternate icon"" title=""Not Secure - HTTP""></i>");
                                        }

                                        // Truncation to 100 characters happens on the raw text
                                        // before encoding, so an entity like &amp; is never cut in
                                        // half.
                                        row.Append($"<span title=\"{EncodeCell(rawUrl)}\">");
                                        if (rawUrl.Length < 100)
                                        {
                                            row.Append(EncodeCell(rawUrl));
                                        }
                                        else
                                        {
                                            row.Append(EncodeCell(rawUrl.Substring(0, 100)));
                                        }
                                        row.Append("</span>");
                                    }
                                    else
                                    {
                                        row.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label\"><i class=\"sidebar icon\"></i></span></a>");

                                        if (hint != null && hint.UrlCardDirective.IsNotNullOrEmpty())
                                        {
                                            row.Append("<a class=\"custom-url-card\" data-directive=\"" + hint.UrlCardDirective + "\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                        }
                                        else if (hint != null && hint.ViewSourceRegex.IsNotNullOrEmpty())
                                        {
                                            row.Append("<a class=\"custom-url-card\" data-directive=\"hint-viewsource\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                        }
                                        row.Append($"<span class=\"row-url\" title=\"{EncodeCell(rawUrl)}\">");
                                        if (rawUrl.Length < 100)
                                        {
                                            row.Append(EncodeCell(rawUrl));
                                        }
                                        else
                                        {
                                            row.Append(EncodeCell(rawUrl.Substring(0, 100)));
                                        }
                                        row.Append("</span>");
                                    }

                                    row.Append("</div>");
                                    row.Append("</td>");
                                    continue;
                                }
                                
                                if (!explorerRequest.DisableLinks && !string.IsNullOrWhiteSpace(cellValue) && cellValue != "Not Set")
                                {
                                    if (cellValue.StartsWith("https://") || cellValue.StartsWith("http://"))
                                    {
                                        // The title holds the URL-encoded value, while data-url
                                        // and the visible text hold the raw value encoded with
                                        // EncodeCell. Length is measured on the raw value, so a
                                        // 150-character link shows its first 100 raw characters.
                                        row.Append(
                                            $"<td class=\"url-column\"><div class=\"contain\"><span title=\"{HttpUtility.UrlEncode(cellValue)}\" class=\"truncated-url\" data-url='{EncodeCell(value.ToString())}'>");
                                        if (value.ToString().Length < 100)
                                        {
                                            row.Append(EncodeCell(value.ToString()));
                                        }
                                        else
                                        {
                                            row.Append(EncodeCell(value.ToString().Substring(0, 100)));
                                        }

                                        row.Append("</span></div></td>");
                                        continue;
                                    }
                                }

                                string containsHintParam;
                                
                                // Values over 85 characters are truncated first, for every column,
                                // as in the other builder. The displayed 85 characters and the
                                // data-content text are both HTML-encoded.
                                if (cellValue.Length > 85)
                                {
                                    var shortName = cellValue.Substring(0, 85);
                                    var shortNameUrlLink = $@"<span class=""ui flowing"" data-content=""{System.Web.HttpUtility.HtmlEncode(cellValue)}""><i class=""unhide icon""></i>{System.Web.HttpUtility.HtmlEncode(shortName)}...</span>";
                                    row.Append($"<td class=\"\">{shortNameUrlLink}</td>");
                                    continue;
                                }

                                if (column == "Title" || column == "MetaDescription" || column == "Header1")
                                {
                                    row.Append($"<td class=\"\">{HttpUtility.HtmlEncode(cellValue)}</td>");
                                    continue;
                                }

                                if (column == "Protocol")
                                {
                                    row.Append("<td>");
                                    if (uri.Scheme.EndsWith("s"))
                                    {
                                        row.Append(@"<i class=""green lock icon"" title=""Secure - HTTPS""></i>");
                                    }
                                    else
                                    {
                                        row.Append(@"<i class=""red unlock alternate icon"" title=""Not Secure - HTTP""></i>");
                                    }
                                    row.Append(cellValue + "</td>");
                                    continue;
                                }

                                if (column.IndexOf("percent", StringComparison.InvariantCultureIgnoreCase) > -1)
                                {
                                    if (cellValue == "Not Set" || cellValue == "None" || cellValue == "Not Found")
                                    {
                                        row.Append("<td class=\"\" >" + cellValue + "</td>");
                                    }
                                    else
                                    {
                                        row.Append("<td class=\"\" >" + cellValue + "%</td>");
                                    }
                                    continue;
                                }

                                // The hint parameter is rebuilt for each cell from the request's
                                // HintId and is used only by the IncomingResourceReferences link.
                                containsHintParam = string.Empty;
                                if (explorerRequest.HintId.IsNotNullOrEmpty())
                                {
                                    containsHintParam = "&hint=" + explorerRequest.HintId;
                                }

                                if (!string.IsNullOrWhiteSpace(cellValue) && cellValue != "Not Set" && cellValue != "0")
                                {
                                    if (!explorerRequest.DisableLinks && column == "IncomingResourceReferences" && websiteAuditCrawl.Settings.DoResourceAnalysis)
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated\" href='#/reports/filtered-url-list?resourceParentUrlHash={urlHashValue}{containsHintParam}'><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "AccessibilityViolations")
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated custom-url-card\" data-directive=\"accessibility\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "ImageCount" && websiteAuditCrawl.Settings.DoResourceAnalysis)
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated\" href='#/reports/resource-url-list?parentUrlHash={urlHashValue}&hint=UrlImagesFilter'><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "InternalInlinkUrlCount")
                                    {
                                        row.Append($"<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <span class=\"right floated\">");
                                        row.Append("</span></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "ImagesWithoutAltText")
                                    {
                                        row.Append($"<td><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated custom-url-card\" data-directive=\"imageswithoutalttext\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "AmpErrors")
                                    {
                                        int.TryParse(cellValue, out var errors);
                                        if (errors > 0)
                                        {
                                            row.Append($"<td><span class=\"clear\"><span class=\"left floated\">{cellValue}</span> <a class=\"right floated custom-url-card\" data-directive=\"ampvalidation\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                            continue;
                                        }
                                    }

                                    if (!explorerRequest.DisableLinks && column == "ValidHtml")
                                    {
                                        row.Append($@"<td><span class=""clear""><span class=""left floated"">{cellValue}</span> <a class=""right floated"" ng-click=""openUrl('https://validator.w3.org/nu/?doc={encodedTestUrl}')""><span class=""ui basic horizontal label""><i class=""fab fa-html5""></i> Validate</span></a></span></td>");
                                        continue;
                                    }

                                    if (!explorerRequest.DisableLinks && column == "CssValid")
                                    {
                                        row.Append($@"<td><span class=""clear""><span class=""left floated"">{cellValue}</span> <a class=""right floated"" ng-click=""openUrl('https://jigsaw.w3.org/css-validator/validator?uri={encodedTestUrl}')""><span class=""ui basic horizontal label""><i class=""fab fa-css3-alt""></i> Validate</span></a></span></td>");
                                        continue;
                                    }
                                }

                                // Search-console and analytics metrics show "Not Found" for the
                                // "Not Set" placeholder, and all other columns keep "Not Set".
                                if (cellValue == "Not Set")
                                {
                                    switch (column)
                                    {
                                        case "MobileClicks":
                                        case "MobileCtr":
                                        case "MobileImpressions":
                                        case "MobilePosition":
                                        case "TabletClicks":
                                        case "TabletCtr":
                                        case "TabletImpressions":
                                        case "TabletPosition":
                                        case "DesktopClicks":
                                        case "DesktopCtr":
                                        case "DesktopImpressions":
                                        case "DesktopPosition":
                                        case "TotalClicks":
                                        case "TotalImpressions":
                                        case "AverageCtr":
                                        case "AveragePosition":
                                        case "Pageviews":
                                        case "Users":
                                        case "Sessions":
                                        case "PageviewsPerSession":
                                        case "UniquePageviews":
                                        case "BounceRate":
                                        case "AvgTimeOnPage":
                                        case "GoalConversionRateAll":
                                        case "GoalCompletionsAll":
                                        case "EntranceRate":
                                            row.Append("<td class=\"\">Not Found</td>");
                                            break;
                                        default:
                                            row.Append("<td class=\"\">Not Set</td>");
                                            break;
                                    }
                                }
                                else if (column == "Ctr")
                                {
                                    // Same fraction-to-percent rule as the other builder: 0.12345
                                    // gives "12.35%", and unparseable text gives "0%".
                                    decimal.TryParse(cellValue, out decimal ctr);
                                    var newCtr = Math.Round(ctr * 100, 2, MidpointRounding.AwayFromZero);
                                    row.Append($"<td class=\"\">{newCtr}%</td>");
                                }
                                else if (column.EndsWith("Size") || column.EndsWith("Bytes"))
                                {
                                    decimal.TryParse(cellValue, out decimal size);
                                    var newSize = Math.Round(size, 0, MidpointRounding.AwayFromZero);
                                    row.Append($"<td class=\"\">{(int) newSize}</td>");
                                }
                                else if (column == "Position" || columnType == typeof(decimal))
                                {
                                    decimal.TryParse(cellValue, out decimal pos);
                                    var newPos = Math.Round(pos, 2, MidpointRounding.AwayFromZero);
                                    row.Append($"<td class=\"\">{newPos}</td>");
                                }
                                else
                                {
                                    // The fallback encodes the raw value with EncodeCell, so
                                    // markup in crawled data is shown as text rather than inserted
                                    // into the table.
                                    row.Append("<td class=\"\">" + EncodeCell(value.ToString()) + "</td>");
                                }
                            }
                            catch
                            {
                                
                            }
                        }

                        // The finished row is stored as one string, and the builder is cleared
                        // before the next record.
                        row.Append("</tr>");
                        rows.Add(row.ToString());
                        row.Clear();
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// HTML-encodes text and then turns curly braces into numeric entities. Example:
        /// "a&lt;b&gt;{x}" becomes "a&amp;lt;b&amp;gt;&amp;#123;x&amp;#125;".
        /// </summary>
        private static string EncodeCell(string text)
        {
            return HttpUtility.HtmlEncode(text).Replace("{", "&#123;").Replace("}", "&#125;");
        }
        #endregion

        #region Filter Options
        /// <summary>
        /// Returns nine fixed master filter options with Internal preselected. Each value matches a
        /// case label in GetSubFilterOptions, which is what links the two drop-downs.
        /// </summary>
        public Response GetMasterFilterOptions(object o)
        {
            var res = new StringBuilder();
            res.Append("[");
            res.Append("{ \"name\": \"Internal\", \"value\": \"Internal\", \"selected\": true },");
            res.Append("{ \"name\": \"External\", \"value\": \"External\"},");
            res.Append("{ \"name\": \"Page Resources\", \"value\": \"Resources\"},");
            res.Append("{ \"name\": \"Security\", \"value\": \"Security\"},");
            res.Append("{ \"name\": \"Page Titles\", \"value\": \"PageTitles\"},");
            res.Append("{ \"name\": \"Meta Descriptions\", \"value\": \"MetaDescriptions\"},");
            res.Append("{ \"name\": \"Headers\", \"value\": \"Headers\"},");
            res.Append("{ \"name\": \"Robots Directives\", \"value\": \"RobotsDirectives\"},");
            res.Append("{ \"name\": \"Canonicals\", \"value\": \"Canonicals\"}");
            res.Append("]");

            return Response.AsJson(res.ToString(), HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns the sub-options for the master value given in the "option" query parameter, with
        /// the first entry of each list marked selected. A missing or unknown option matches no
        /// case and yields "[]".
        /// </summary>
        public Response GetSubFilterOptions(object o)
        {
            string option = Request.Query["option"];
            var res = new StringBuilder();
            // Entries are joined by hand, so every entry except the last in each case must end
            // with a comma for the text to stay a valid JSON array.
            res.Append("[");

            switch (option)
            {
                case "Internal":                    
                    res.Append("{\"name\": \"All\", \"value\": \"InternalUrls\", \"selected\": true},");
                    res.Append("{\"name\": \"HTML\",\"value\": \"InternalHtmlUrls\"},");
                    res.Append("{\"name\": \"Downloads\",\"value\": \"InternalNonHtmlUrls\"},");
                    res.Append("{\"name\": \"Broken\", \"value\": \"InternalBrokenUrls\"},");
                    res.Append("{\"name\": \"Redirects\", \"value\": \"InternalRedirectedUrls\"}");
                    break;
                case "External":
                    res.Append("{\"name\": \"All\", \"value\": \"ExternalUrls\", \"selected\": true},");
                    res.Append("{\"name\": \"HTML\",\"value\": \"ExternalHtmlUrls\"},");
                    res.Append("{\"name\": \"Downloads\",\"value\": \"ExternalNonHtmlUrls\"},");
                    res.Append("{\"name\": \"Broken\",\"value\": \"ExternalBrokenUrls\"},");
                    res.Append("{\"name\": \"Redirects\",\"value\": \"ExternalRedirectedUrls\"}");
                    break;
                case "Resources":
                    res.Append("{\"name\": \"All\", \"value\": \"ResourceUrls\", \"selected\": true},");
                    res.Append("{\"name\": \"Broken\",\"value\": \"ResourceBrokenUrls\"},");
                    res.Append("{\"name\": \"Redirects\",\"value\": \"ResourceRedirectedUrls\"},");
                    res.Append("{\"name\": \"JavaScript\",\"value\": \"ResourceJavaScriptUrls\"},");
                    res.Append("{\"name\": \"CSS\",\"value\": \"ResourceCssUrls\"},");
                    res.Append("{\"name\": \"Images\",\"value\": \"ResourceImagesUrls\"},");
                    res.Append("{\"name\": \"Images Over 100Kb\",\"value\": \"ResourceImagesUrls\"},");
                    res.Append("{\"name\": \"Images Missing Alt Text\",\"value\": \"ResourceImagesUrls\"}");
                    break;
                case "Security":
                    res.Append("{\"name\": \"All\", \"value\": \"SecurityUrls\", \"selected\": true},");
                    res.Append("{\"name\": \"HTTP URLs\",\"value\": \"HttpUrls\"},");
                    res.Append("{\"name\": \"HTTPS URLs linking to an HTTP URL\",\"value\": \"HttpsUrlLinkingToHttpUrl\"},");
                    res.Append("{\"name\": \"Loads Mixed Content\",\"value\": \"LoadsUnsecureResources\"},");
                    res.Append("{\"name\": \"URLs with links vulnerable to tabnapping\",\"value\": \"HasVulnerableLinks\"}");
                    break;
                case "PageTitles":
                    res.Append("{\"name\": \"All\", \"value\": \"PageTitles\", \"selected\": true},");
                    res.Append("{\"name\": \"Title tag is missing\", \"value\": \"TitleMissing\"},");
                    res.Append("{\"name\": \"Title tag is empty\", \"value\": \"TitleEmpty\"},");
                    res.Append("{\"name\": \"Title tag is too long\", \"value\": \"TitleTooLong\"},");
                    res.Append("{\"name\": \"Title tag is too short\", \"value\": \"TitleTooShort\"}");
                    break;
                case "MetaDescriptions":
                    res.Append("{\"name\": \"All\", \"value\": \"MetaDescriptions\", \"selected\": true},");
                    res.Append("{\"name\": \"Meta description is missing\", \"value\": \"MetaDescriptionMissing\"},");
                    res.Append("{\"name\": \"Meta description is empty\", \"value\": \"MetaDescriptionEmpty\"},");
                    res.Append("{\"name\": \"Meta description is too long\", \"value\": \"MetaDescriptionTooLong\"},");
                    res.Append("{\"name\": \"Meta description is too short\", \"value\": \"MetaDescriptionTooShort\"}");
                    break;
                case "Headers":
                    res.Append("{\"name\": \"All\", \"value\": \"Header1s\", \"selected\": true},");
                    res.Append("{\"name\": \"H1 is missing\", \"value\": \"Header1Missing\"},");
                    res.Append("{\"name\": \"H1 is empty\", \"value\": \"Header1Empty\"},");
                    res.Append("{\"name\": \"H1 is too long\", \"value\": \"Header1TooLong\"},");
                    res.Append("{\"name\": \"H1 is too short\", \"value\": \"Header1TooShort\"}");
                    break;
                case "RobotsDirectives":
                    res.Append("{\"name\": \"All\", \"value\": \"IndexabilityUrls\", \"selected\": true},");
                    res.Append("{\"name\": \"Indexable\", \"value\": \"IndexableHtmlUrls\"},");
                    res.Append("{\"name\": \"Not Indexable\", \"value\": \"NonIndexableHtmlUrls\"},");
                    res.Append("{\"name\": \"Noindex\", \"value\": \"UrlsByNoindexIndexableStatus\"},");
                    res.Append("{\"name\": \"Noindex Nofollow\", \"value\": \"NoindexNofollowUrls\"},");
                    res.Append("{\"name\": \"Nofollow\", \"value\": \"UrlsByNofollowIndexableStatus\"},");
                    res.Append("{\"name\": \"Disallowed\", \"value\": \"InternalDisallowedUrls\"}");
                    break;
                case "Canonicals":
                    res.Append("{\"name\": \"All\", \"value\": \"Canonicals\", \"selected\": true},");
                    res.Append("{\"name\": \"Missing\", \"value\": \"Header1Missing\"}");
                    break;
            }

            res.Append("]");
                
            return Response.AsJson(res.ToString(), HttpStatusCode.OK);
        }
        #endregion
    }
}
