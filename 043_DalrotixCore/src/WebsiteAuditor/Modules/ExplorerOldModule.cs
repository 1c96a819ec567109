/*
 * Serves the old report explorer's POST endpoints for one website audit crawl. Each handler binds
 * a request model and, except ColumnNames, first calls
 * GetWebsiteAuditCrawlAndCreateDatabaseSession with the request's crawl id; it then answers with
 * JSON or an HTML fragment. Query and QueryNextPage share GetQueryResults, which merges a stored
 * hint into the bound request, works out the URL type and runs either a settings-built query or
 * raw SQL on ProcessDatabaseSession. Query renders a full table with sortable, filterable headers,
 * while QueryNextPage renders only rows, and both fill cells through BuildTableRows. Columns,
 * Filters, ColumnOptions and ColumnNames supply column and filter metadata, and UrlBreadcrumb
 * splits a URL into nested, filterable spans.
 */
namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Web;
    using global::Nancy;
    using global::Nancy.ModelBinding;
    using Dalrotix.Core.Data;
    using Dalrotix.Core.Logging;
    using Dalrotix.Core.Nancy;
    using Dalrotix.Core.Utilities;
    using Dalrotix.Common.Extensions;
    using Dalrotix.Core.Hints;
    using Dalrotix.Core.Models;
    using Dalrotix.Core.Reports;
    using Dalrotix.Core.WebsiteAuditor.Models.Requests;
    using Dalrotix.Core.WebsiteAuditor.Resources;
    using Dalrotix.Core.WebsiteAuditor.Urls;

    /// <summary>
    /// Nancy module whose routes are all registered in the constructor; handlers keep no state
    /// between requests beyond what BaseModule provides.
    /// </summary>
    internal class ExplorerOldModule : BaseModule
    {
        /// <summary>
        /// The session, the logger and the fixed module name string all go straight to BaseModule;
        /// this class stores nothing of its own.
        /// </summary>
        public ExplorerOldModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorReportExplorerOld")
        {
            // A process-wide static setting, raised to the largest int so that big HTML tables
            // wrapped in JSON responses are not refused for length; every construction of this
            // module sets it again.
            global::Nancy.Json.JsonSettings.MaxJsonLength = Int32.MaxValue;
            // Each POST path maps to a handler that takes Nancy's dynamic route parameters; no
            // handler here reads them, and all input comes from model binding.
            Post["Query"] = Query;
            Post["QueryNextPage"] = QueryNextPage;
            Post["Columns"] = Columns;
            Post["ColumnNames"] = ColumnNames;
            Post["Filters"] = Filters;
            Post["ColumnOptions"] = ColumnOptions;
        }

        /// <summary>
        /// Builds option markup for a column picker, grouping options into optgroups, and returns
        /// it as HTML rather than JSON.
        /// </summary>
        private global::Nancy.Response ColumnOptions(dynamic o)

        {
            // The same request model as Columns, so both endpoints take the crawl id and query
            // type in the same shape.
            var request = this.Bind<ExplorerColumnRequest>();

            var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            ReportUrlScope reportUrlScope;
            // Maps the query type onto the URL scope used by DataBuilder: Internal, External and
            // Resources map one-to-one, and any other value, including All, becomes
            // ReportUrlScope.All.
            switch (request.Type)
            {
                case ReportQueryType.Internal:
                    reportUrlScope = ReportUrlScope.Internal;
                    break;

                case ReportQueryType.External:
                    reportUrlScope = ReportUrlScope.External;
                    break;

                case ReportQueryType.Resources:
                    reportUrlScope = ReportUrlScope.Resource;
                    break;

                default:
                    reportUrlScope = ReportUrlScope.All;
                    break;
            }

            var doSitemapAnalysis = websiteAuditCrawl.Settings.DoSitemapAnalysis;
            var doFrontend = websiteAuditCrawl.Settings.DoFrontend;
            var doMobileAnalysis = websiteAuditCrawl.Settings.DoMobileAnalysis;
            var doAmpAnalysis = websiteAuditCrawl.Settings.DoAmpAnalysis;
            var doGoogleAnalytics = websiteAuditCrawl.Settings.DoGoogleAnalytics;
            var doGoogleSearchConsole = websiteAuditCrawl.Settings.DoGoogleSearchConsole;
            var doInternationalAnalysis = websiteAuditCrawl.Settings.DoInternationalAnalysis;
            var doResourceAnalysis = websiteAuditCrawl.Settings.DoResourceAnalysis;

            var columnGroups = new List<ExplorerColumnGroup>();

            var sb = new StringBuilder();
            foreach (var group in columnGroups)
            {
                // Each group becomes one optgroup labelled with the group name plus " Columns",
                // for example "URL Columns".
                sb.Append("<optgroup label=\"" + group.Name + " Columns\">");
                // Within a group the options are alphabetised by display name, whatever order
                // DataBuilder produced.
                foreach (var column in group.Columns.OrderBy(c => c.DisplayName))
                {
                    //we exclude some by default in the table, as they are present
                    if (group.Name == "URL" && (column.PropertyName == "Url" || column.PropertyName == "CrawlStatus"))
                    {
                        continue;
                    }
                    if (group.Name == "HTTP Response" && column.PropertyName == "HttpStatus")
                    {
                        continue;
                    }

                    // The option value is the property name, the same identifier that ColumnNames
                    // returns and that the query side resolves through AddColumnsByName.
                    sb.Append("<option value=\"" + column.PropertyName + "\">" + column.DisplayName + "</option>");
                }
            }
            return this.Response.AsHtml(sb.ToString());
        }

        /// <summary>
        /// Returns the filter definitions for UrlResource rows in the requested scope as JSON.
        /// </summary>
        private global::Nancy.Response Filters(dynamic o)
        {
            ExplorerFilterRequest request = this.Bind<ExplorerFilterRequest>();

            var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            ReportUrlScope reportUrlScope;
            // Same type-to-scope mapping as ColumnOptions: unmatched types fall back to All.
            switch (request.Type)
            {
                case ReportQueryType.Internal:
                    reportUrlScope = ReportUrlScope.Internal;
                    break;

                case ReportQueryType.External:
                    reportUrlScope = ReportUrlScope.External;
                    break;

                case ReportQueryType.Resources:
                    reportUrlScope = ReportUrlScope.Resource;
                    break;

                default:
                    reportUrlScope = ReportUrlScope.All;
                    break;
            }

            // DataBuilder receives ProcessDatabaseSession together with the predicates the client
            // preloaded, and its result is serialized without change.
            var columns = DataBuilder.Filters<UrlResource>(ProcessDatabaseSession, reportUrlScope, request.PreloadedPredicates);
            return this.Response.AsJson(columns);
        }

        /// <summary>
        /// Returns the column groups for UrlResource in the requested scope, minus groups whose
        /// analysis was switched off in the crawl's settings.
        /// </summary>
        private global::Nancy.Response Columns(dynamic o)
        {
            ExplorerColumnRequest request = this.Bind<ExplorerColumnRequest>();

            var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            ReportUrlScope reportUrlScope;
            // Same type-to-scope mapping as the other metadata endpoints.
            switch (request.Type)
            {
                case ReportQueryType.Internal:
                    reportUrlScope = ReportUrlScope.Internal;
                    break;

                case ReportQueryType.External:
                    reportUrlScope = ReportUrlScope.External;
                    break;

                case ReportQueryType.Resources:
                    reportUrlScope = ReportUrlScope.Resource;
                    break;

                default:
                    reportUrlScope = ReportUrlScope.All;
                    break;
            }

            // Unlike Filters, the group builder is given the crawl itself, not the database
            // session.
            var columns = DataBuilder.ColumnsGroups<UrlResource>(reportUrlScope, websiteAuditCrawl);

            // Despite its name, this list collects the groups that are kept and returned.
            var remove = new List<ExplorerColumnGroup>();

            // Example: with DoFrontend off and DoInternationalAnalysis on, groups [URL,
            // Performance, International] come back as [URL, International]; the order of the
            // remaining groups is kept.
            foreach (var col in columns)
            {
                // dont add performance if they dont have frondend
                if (col.Name == "Performance" && !websiteAuditCrawl.Settings.DoFrontend)
                {
                    continue;
                }

                // dont add international filters left
                if (!websiteAuditCrawl.Settings.DoInternationalAnalysis && col.Name == "International")
                {
                    continue;
                }

                remove.Add(col);
            }

            return this.Response.AsJson(remove);
        }

        /// <summary>
        /// Returns every UrlResource column's property name across all scopes, with no request
        /// binding and no crawl lookup; the "u" prefix is the same one Query uses when it matches
        /// headers.
        /// </summary>
        private global::Nancy.Response ColumnNames(dynamic o)
        {
            var columns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All).Select(c => c.PropertyName).ToList();

            return this.Response.AsJson(columns);
        }
        
        /// <summary>
        /// Turns an explorer request into query results. It mutates the bound request along the way
        /// (sort, join, distinct, predicates, type and columns), and Query later reads those
        /// changed values. Returns results with the applied settings and hint attached, or whatever
        /// the query returns when raw SQL is used.
        /// </summary>
        private ReportQueryResults GetQueryResults(ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)

        {
            ReportQueryResults resultsCollection = null;
            ReportQuerySettings<UrlResource> reportQuerySettings = null;
            Hint hint = null;
            var columns = new List<string>();

            // Hint merging happens only when a hint id is supplied; without one, the request is
            // used as sent.
            if (explorerRequest.HintId.IsNotNullOrEmpty())
            {
                var client = new HintsClient(websiteAuditCrawl);
                hint = client.Get(explorerRequest.HintId);

                // case for when they click on a Direct Inlink
                if (hint.Sort.HasItems())
                {
                    // case for when they sort table, then click "Direct InLinks"
                    if (explorerRequest.Sort.HasItems())
                    {
                        explorerRequest.Sort.AddRange(hint.Sort);
                    }
                    // usual case
                    else
                    {
                        explorerRequest.Sort = hint.Sort;
                    }
                }

                // A hint join replaces any join on the request and switches Distinct on by
                // default; an explicit hint Distinct then overrides that. Example: Join set with
                // Distinct null gives Distinct true, and Distinct false gives false.
                if (hint.Join.HasValue)
                {
                    explorerRequest.Join = hint.Join;
                    explorerRequest.Distinct = true;

                    if (hint.Distinct != null)
                    {
                        explorerRequest.Distinct = hint.Distinct.Value;
                    }
                }

                // Predicates are merged by field name, and a predicate the user already has on a
                // field wins. Example: the request has StatusCode=404 and the hint has
                // StatusCode=200 and Indexable=true, so only Indexable=true is added.
                if (explorerRequest.Predicates == null)
                {
                    explorerRequest.Predicates = hint.Predicates;
                }
                else
                {
                    foreach (var pred in hint.Predicates)
                    {
                        bool add = false;
                        foreach (var pred2 in explorerRequest.Predicates)
                        {
                            if (pred.Field == pred2.Field)
                            {
                                add = true;
                            }
                        }

                        if (!add)
                        {
                            explorerRequest.Predicates.Add(pred);
                        }
                    }
                }

                // The URL type comes from the UrlType predicate's value, tested case-insensitively
                // for "Resource", then "Internal", then "External", and the first match wins. With
                // no such predicate, the null-conditional comparison is false, so the type falls
                // to All.
                var queryTypePredicates = explorerRequest.Predicates.FirstOrDefault(p => p.Field == "UrlType");
                if (queryTypePredicates?.Value.ToString().IndexOf("Resource", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Resources;
                }
                else if (queryTypePredicates?.Value.ToString().IndexOf("Internal", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Internal;
                }
                else if (queryTypePredicates?.Value.ToString().IndexOf("External", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.External;
                }
                else
                {
                    explorerRequest.Type = ReportQueryType.All;
                }

                // we will manually add the hint columns if either
                // - they havent modified the columns
                // - the user didnt add any columns
                if (!explorerRequest.UpdatedColumns && !explorerRequest.Columns.HasItems())
                {
                    var hintColumns = HintsClient.GetHintColumns(hint);
                    if (hintColumns.HasItems())
                    {
                        columns.AddRange(hintColumns);
                    }
                }

                // add the default url stuff
                if (columns.HasItems())
                {
                    columns.AddRange(columns);
                }

                // Distinct keeps the first occurrence of each name and preserves order, so [Title,
                // H1, Title] becomes [Title, H1].
                if (explorerRequest.Columns.HasItems())
                {
                    columns.AddRange(explorerRequest.Columns);
                }
                explorerRequest.Columns = columns.Distinct().ToList();
            }

            // Without SQL text the query is built from settings; with SQL text the text is run as
            // given and no settings object exists.
            if (explorerRequest.Sql.IsNullOrEmpty())
            {
                // The same UrlType inference as in the hint branch. It only runs while the type is
                // still All, and when nothing matches it leaves the type unchanged instead of
                // resetting it.
                if (explorerRequest.Type == ReportQueryType.All)
                {
                    var queryTypePredicates = explorerRequest.Predicates.FirstOrDefault(p => p.Field == "UrlType");
                    if (queryTypePredicates?.Value.ToString().IndexOf("Resource", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        explorerRequest.Type = ReportQueryType.Resources;
                    }
                    else if (queryTypePredicates?.Value.ToString().IndexOf("Internal", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        explorerRequest.Type = ReportQueryType.Internal;
                    }
                    else if (queryTypePredicates?.Value.ToString().IndexOf("External", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        explorerRequest.Type = ReportQueryType.External;
                    }
                }

                // If they dont send any columns, assume all and create empty list
                if (!explorerRequest.Columns.HasItems())
                {
                    // Guarantees a non-null list, so the Count check below and AddColumnsByName
                    // always get a list.
                    explorerRequest.Columns = new List<string>();
                }

                // True exactly when no columns were requested, which is the case that falls back
                // to the default column set.
                var columnTypeBasic = explorerRequest.Columns.Count == 0;

                reportQuerySettings = new ReportQuerySettings<UrlResource>(
                    websiteAuditCrawl.Id,
                    websiteAuditCrawl.Settings.DoInternationalAnalysis,
                    explorerRequest.Type,
                    columnTypeBasic);

                // was the default state for all the old reports, so we cant change without a release, because customer reports
                // were missing columns
                if (explorerRequest.UpdatedColumns)
                {
                    // This reset happens before AddColumnsByName, so when the client has edited
                    // columns the names it sent decide what is selected; moving the reset after
                    // that call would discard them.
                    reportQuerySettings.ResetColumns();
                }

                reportQuerySettings.AddPredicates(explorerRequest.Predicates);

                // With no sort given, the query sorts by Url ascending. Because this writes back
                // to the request, Query's headers then show the ascending icon on the Url column.
                if (!explorerRequest.Sort.HasItems())
                {
                    explorerRequest.Sort = new List<Sort>
                    {
                        new Sort
                        {
                            Field = "Url",
                            Operator = SortOperator.Asc
                        }
                    };
                }

                reportQuerySettings.AddSorts(explorerRequest.Sort);
                reportQuerySettings.Join = explorerRequest.Join;
                reportQuerySettings.Distinct = explorerRequest.Distinct;

                reportQuerySettings.AddColumnsByName(explorerRequest.Columns);
                // Reads one page using the request's page number and size from the "UrlResource"
                // source, with the settings built above.
                resultsCollection = this.ProcessDatabaseSession.Query(new ReportQuery<UrlResource>("UrlResource", reportQuerySettings, explorerRequest.PageNumber, explorerRequest.PageSize, false, false));
            }
            else
            {
                // In the raw SQL path, paging and type still come from the request, but
                // reportQuerySettings stays null.
                resultsCollection = this.ProcessDatabaseSession.Query(new ReportQuery<UrlResource>(explorerRequest.WebsiteAuditCrawlId, explorerRequest.Sql, explorerRequest.Type, explorerRequest.PageNumber, explorerRequest.PageSize, false));
            }

            // Attaching the settings and hint lets renderers see the applied predicates and the
            // hint; null settings tell Query to render headers as plain text.
            if (resultsCollection != null)
            {
                resultsCollection.Settings = reportQuerySettings;
                resultsCollection.Hint = hint;
            }

            return resultsCollection;
        }

        /// <summary>
        /// Renders the first page: a header row with sort links and filter popups, then the data
        /// rows, all as one HTML string inside a JSON object with the total and the selected
        /// property names. Binding and the crawl lookup sit outside the try, so only failures after
        /// them get the empty fallback response.
        /// </summary>
        public global::Nancy.Response Query(dynamic o)
        {
            var request = this.Bind<ExplorerRequest>();

            var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            try
            {
                var resultsCollection = this.GetQueryResults(request, websiteAuditCrawl);

                // in some cases, we return an error if the query generation failed
                if (resultsCollection.Error.IsNotNullOrEmpty())
                {
                    return this.Response.AsJson(new { results = resultsCollection.Error });
                }

                // Headers are matched against this column list, so columns of joined tables are
                // added below. The join checked here is the request's, which a hint may have set
                // in GetQueryResults.
                var columns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);

                if (request.Join.HasValue)
                {
                    switch (request.Join)
                    {
                        case TableJoin.ResourceByUrl:
                        case TableJoin.ResourceByParent:
                            var resourceColumns = DataBuilder.Columns<Resource>("r", ReportUrlScope.All);
                            columns.AddRange(resourceColumns);
                            break;

                        case TableJoin.GoogleSearchConsole:
                            var googleSearchConsoleColumns = DataBuilder.Columns<Dalrotix.Core.Google.GoogleSearchConsole.GoogleSearchConsoleData>("gsc", ReportUrlScope.All);
                            columns.AddRange(googleSearchConsoleColumns);
                            break;
                    }
                }

                var table = new StringBuilder();
                table.Append("<div class=\"explorer-table\"><table class=\"ui celled striped table explorer\">");
                table.Append("<thead><tr>");

                int colCount = 0;

                // An empty leading header lines up with the View cell that BuildTableRows emits
                // before the Url cell when links are enabled.
                if (!request.DisableLinks)
                {
                    table.Append("<th class=\"view-cell header\"><span></span></td>");
                }

                foreach (var header in resultsCollection.Headers)
                {
                    // Matching is by display name, ignoring case, and the first hit wins. Headers
                    // without a match are left out of the header row, except "URL", which gets a
                    // synthetic Url string column.
                    var column = columns.FirstOrDefault(c => c.DisplayName.ToUpper() == header.ToUpper());
                    if (column == null)
                    {
                        if (header == "URL")
                        {
                            column = new Column
                            {
                                DisplayName = "URL",
                                PropertyName = "Url",
                                Type = typeof(string)
                            };
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Dots cannot appear in a CSS class name, so a property name like "A.B"
                    // becomes the class "A_B".
                    var underscoresPropertyName = column.PropertyName.Replace(".", "_");

                    // Exactly "Url" marks the first column; any other name ending in "Url" only
                    // gets the url styling classes.
                    if (column.PropertyName == "Url")
                    {
                        table.Append("<th class=\"collapsing header first-column url url-column " + underscoresPropertyName + "\">");
                    }
                    else if (column.PropertyName.EndsWith("Url"))
                    {
                        table.Append("<th class=\"collapsing header url url-column " + underscoresPropertyName + "\">");
                    }
                    else
                    {
                        table.Append("<th class=\"collapsing header " + underscoresPropertyName + "\">");
                    }
                    table.Append("<div class=\"table\">");

                    table.Append("<div class=\"table-cell \">");
                    // Counts the rendered data headers, not the view column, and sizes the colspan
                    // of the "No URLs found." row.
                    colCount++;

                    // Settings exist only for settings-built queries, so raw SQL results get plain
                    // header text without sorting or filtering.
                    if (resultsCollection.Settings != null)
                    {
                        var orderIcon = string.Empty;
                        var order = string.Empty;
                        // The sort matching this column's property sets both the icon and
                        // data-direction, which carries the operator's enum name, for example
                        // "Asc"; unsorted columns send an empty direction.
                        if (request.Sort.HasItems())
                        {
                            var sort = request.Sort.FirstOrDefault(s => s.Field == column.PropertyName);
                            if (sort != null)
                            {
                                if (sort.Operator == SortOperator.Asc)
                                {
                                    orderIcon = "<i class=\"black sort ascending icon\"></i>";
                                }
                                else
                                {
                                    orderIcon = "<i class=\"black sort descending icon\"></i>";
                                }
                                order = sort.Operator.ToString();
                            }
                        }

                        table.Append("<a class=\"sort\" data-direction=\"" + order + "\" data-field=\"" + column.PropertyName + "\" href=\"javascript:void(0);\">" + header + "</a> " + orderIcon + "</div>  ");

                        // Defaults for an unfiltered column: operator "-1" is the menu's None
                        // item, style is a black icon, and the data-type code is 4 for bool, 2 for
                        // int or long, 3 for decimal, double or float, and 1 for anything else.
                        var @operator = "-1";
                        var value = string.Empty;
                        var style = "black"; //green inverted
                        var type = "1";
                        if (column.Type == typeof(bool))
                        {
                            type = "4";
                        }
                        else if (column.Type == typeof(int) || column.Type == typeof(long))
                        {
                            type = "2";
                        }
                        else if (column.Type == typeof(decimal) || column.Type == typeof(double) || column.Type == typeof(float))
                        {
                            type = "3";
                        }

                        Predicate predicate = null;
                        if (resultsCollection.Settings.Predicates != null && resultsCollection.Settings.Predicates.Count > 0)
                        {
                            // When the applied settings hold a predicate on this field, its
                            // operator and data type are written out as their integer enum values,
                            // its value as text, and the icon turns green.
                            predicate = resultsCollection.Settings.Predicates.FirstOrDefault(p => p.Field == column.PropertyName);
                            if (predicate != null)
                            {
                                @operator = ((int)predicate.PredicateOperator).ToString();
                                value = predicate.Value.ToString();
                                style = "green inverted";
                                type = ((int)predicate.DataType).ToString();
                            }
                        }

                        // Fields fixed by the hint get only a static green icon and no popup
                        // markup, so they have no Clear or Apply controls either.
                        if (resultsCollection.Hint != null && resultsCollection.Hint.Predicates.Any(p => p.Field == column.PropertyName))
                        {
                            // they should not be able to edit the filter
                            table.Append("<div class=\"table-cell align-right\">");
                            table.Append("<i class=\"bordered filter green icon\"></i>");
                        }
                        else
                        {
                            table.Append("<div class=\"table-cell align-right\">");
                            table.Append("<a href=\"javascript:void(0);\" class=\"link column-filter " + column.PropertyName + "\"><i class=\"bordered filter " + style + " icon\"></i></a>");

                            table.Append("<div class=\"ui fluid popup transition hidden filter-popup " + column.PropertyName + "\">");
                            table.Append("<div class=\"condition-filter\" data-name=\"" + column.DisplayName + "\" data-field=\"" + column.PropertyName + "\" data-type=\"" + type + "\">");

                            // header
                            table.Append("<div class=\"clear\"><div class=\"ui left floated\">Filter by Condition</div>");
                            // The Clear link appears only when a filter is active on this column.
                            if (predicate != null)
                            {
                                table.Append("<div class=\"ui right floated\"><a href=\"javascript:void(0);\" class=\"clear-filter\">Clear</a></div>");
                            }
                            table.Append("</div>");
                            table.Append("<div class=\"ui divider\"></div>");

                            // For None (-1), Not Set (6) and the other listed operator codes, the
                            // value row starts hidden. Example: an active predicate with operator
                            // 6 renders with its value input hidden.
                            string valueHidden;
                            switch (@operator)
                            {
                                case "-1":
                                case "6":
                                case "7":
                                case "12":
                                case "13":
                                case "14":
                                case "15":
                                    valueHidden = "hidden";
                                    break;

                                default:
                                    valueHidden = "";
                                    break;
                            }

                            // Bool columns allow only equality operators. The Yes and No values
                            // are 1 and 0, and -999999999 is the value of the Not Set item, the
                            // same one the enum menu uses.
                            if (column.Type == typeof(bool))
                            {
                                table.Append(@"<div class=""ui basic dropdown fluid button operator"">
                                        <div class=""text"">Select Operator</div>
                                        <i class=""dropdown icon""></i>
                                        <input type=""hidden"" value=""" + @operator + @""">
                                        <div class=""menu"">
                                            <div class=""item"" data-value=""-1"">None</div>
                                            <div class=""item"" data-value=""0"">Equals</div>
                                            <div class=""item"" data-value=""1"">Does Not Equal</div>
                                        </div>
                                    </div>");

                                table.Append("<div class=\"ui " + valueHidden + " value-row\">");
                                table.Append("<div class=\"ui divider\"></div>");

                                table.Append(@"<div class=""ui basic dropdown fluid button value"">
                                        <div class=""text"">Select Value</div>
                                        <i class=""dropdown icon""></i>
                                        <input type=""hidden"" value=""" + value + @""">
                                        <div class=""menu"">
                                            <div class=""item"" data-value=""1"">Yes</div>
                                            <div class=""item"" data-value=""0"">No</div>
                                            <div class=""item"" data-value=""" + (-999999999).ToString() + @""">Not Set</div>
                                        </div>
                                    </div>");

                                table.Append("</div>");
                            }
                            else if (column.Type == typeof(int) || column.Type == typeof(long) || column.Type == typeof(decimal) || column.Type == typeof(double) || column.Type == typeof(float))
                            {
                                table.Append(@"<div class=""ui basic dropdown fluid button operator"">
                            <div class=""text"">Select Operator</div>
                            <i class=""dropdown icon""></i>
                            <input type=""hidden"" value=""" + @operator + @""">
                            <div class=""menu"">
                                <div class=""item"" data-value=""-1"">None</div>
                                <div class=""item"" data-value=""0"">Equals</div>
                                <div class=""item"" data-value=""1"">Does Not Equal</div>
                                <div class=""item"" data-value=""8"">Greater Than</div>
                                <div class=""item"" data-value=""9"">Greater Than or Equal To</div>
                                <div class=""item"" data-value=""10"">Less Than</div>
                                <div class=""item"" data-value=""11"">Less Than or Equal To</div>
                                <div class=""item"" data-value=""6"">Not Set</div>
                            </div>
                        </div>");

                                table.Append("<div class=\"ui " + valueHidden + " value-row\">");
                                table.Append("<div class=\"ui divider\"></div>");
                                if (column.Type == typeof(int) || column.Type == typeof(long))
                                {
                                    table.Append("<div class=\"ui fluid input value\"><input type=\"number\" value=\"" + value + "\" placeholder=\"Enter a number to search...\"></div>");
                                }
                                else
                                {
                                    table.Append("<div class=\"ui fluid input value\"><input type=\"number\" value=\"" + value + "\" placeholder=\"Enter a number to search...\"></div>");
                                }
                                table.Append("</div>");
                            }
                            else if (column.Type == typeof(Enum) || column.Type.BaseType == typeof(Enum))
                            {
                                bool isResources = resultsCollection.Settings.ReportQueryType == ReportQueryType.Resources;
                                table.Append(@"<div class=""ui basic dropdown fluid button operator"">
                                        <div class=""text"">Select Operator</div>
                                        <i class=""dropdown icon""></i>
                                        <input type=""hidden"" value=""" + @operator + @""">
                                        <div class=""menu"">
                                            <div class=""item"" data-value=""-1"">None</div>
                                            <div class=""item"" data-value=""0"">Equals</div>
                                            <div class=""item"" data-value=""1"">Does Not Equal</div>
                                        </div>
                                    </div>");

                                table.Append("<div class=\"ui " + valueHidden + " value-row\">");
                                table.Append("<div class=\"ui divider\"></div>");

                                table.Append(@"<div class=""ui basic dropdown fluid button value"">
                                        <div class=""text"">Select Value</div>
                                        <i class=""dropdown icon""></i>
                                        <input type=""hidden"" value=""" + value + @""">
                                        <div class=""menu"">");

                                // The HTML option is dropped only when both hold: the column is
                                // ContentType and the query type is Resources.
                                var isResourceContentTypeOption = column.PropertyName == "ContentType";
                                var canUseContentTypeHtmlOption = isResourceContentTypeOption && isResources;

                                // The cast to int[] needs an int-backed enum; any other underlying
                                // type throws here, and the outer catch returns the empty
                                // response.
                                int[] values = (int[])Enum.GetValues(column.Type);

                                foreach (var val in values)
                                {
                                    var valString = Enum.GetName(column.Type, val);
                                    // Menu text is the member name split on camel case; only a
                                    // split text exactly equal to "HTML" is filtered out.
                                    var valStringTxt = valString.SplitCamelCase();
                                    //For now let's remove HTML options from Resources table, it makes no sense here
                                    var notSupported = canUseContentTypeHtmlOption && valStringTxt == "HTML";
                                    if (!notSupported)
                                    {
                                        table.Append($@"<div class=""item"" data-value=""{ val }"">{ valStringTxt }</div>");
                                    }
                                }

                                table.Append(@"<div class=""item"" data-value=""" + (-999999999).ToString() + @""">Not Set</div>");

                                table.Append("</div></div>");
                                table.Append("</div>");
                            }
                            else
                            {
                                table.Append(@"<div class=""ui basic dropdown fluid button operator"">
                                    <div class=""text"">Select Operator</div>
                                    <i class=""dropdown icon""></i>
                                    <input type=""hidden"" value=""" + @operator + @""">
                                    <div class=""menu"">
                                        <div class=""item"" data-value=""-1"">None</div>
                                        <div class=""item"" data-value=""2"">Contains</div>
                                        <div class=""item"" data-value=""3"">Does Not Contain</div>
                                        <div class=""item"" data-value=""0"">Equals</div>
                                        <div class=""item"" data-value=""1"">Does Not Equal</div>
                                        <div class=""item"" data-value=""4"">Starts With</div>
                                        <div class=""item"" data-value=""5"">Ends With</div>
                                        <div class=""item"" data-value=""16"">Regex (slow)</div>
                                        <div class=""item"" data-value=""6"">Not Set</div>                                        
                                    </div>
                                </div>");

                                table.Append("<div class=\"ui " + valueHidden + " value-row\">");
                                table.Append("<div class=\"ui divider\"></div>");
                                table.Append("<div class=\"ui fluid input value\"><input type=\"text\" value=\"" + value + "\" placeholder=\"Enter a value to search...\"></div>");
                                table.Append("</div>");
                            }

                            table.Append("</div>");
                            table.Append("<div class=\"filter-buttons clear\">");

                            // The Apply button starts hidden unless a filter is already active on
                            // this column.
                            var applyButtonStyle = predicate != null ? string.Empty : " hidden";

                            table.Append("<button class=\"ui green button apply " + applyButtonStyle + "\">Apply</button>");
                            table.Append("<button class=\"ui basic button cancel\">Cancel</button>");
                            table.Append("</div>");
                            table.Append("</div>");
                        }
                    }
                    else
                    {
                        // they couldnt filter
                        table.Append(header ?? "");
                    }

                    table.Append("<div>");
                    table.Append("<div></th>");
                }

                table.Append("</tr></thead>");

                table.Append("<tbody class=\"url-explorer-rows\">");

                // With no items, one placeholder row spanning colCount columns takes the place of
                // data rows.
                if (resultsCollection.Items.HasItems())
                {
                    BuildTableRows(resultsCollection.Hint, resultsCollection, table, request);
                }
                else
                {
                    table.Append("<tr>");
                    table.Append($"<td colspan=\"{colCount}\">");
                    table.Append("<div>No URLs found.<div>");
                    table.Append("</td>");
                    table.Append("</tr>");
                }

                table.Append("</tbody>");
                table.Append("</table></div>");

                // headers lists the property names of the applied settings' columns and is null
                // for raw SQL results.
                return this.Response.AsJson(new
                {
                    html = table.ToString(),
                    total = resultsCollection.Total,
                    headers = resultsCollection.Settings?.Columns.Select(c => c.PropertyName)
                });
            }
            catch
            {
                // Any failure inside the try, including one in BuildTableRows setup or the enum
                // cast, gives an empty table with total 0.
                return this.Response.AsJson(new { html = string.Empty, total = 0, headers = string.Empty });
            }
        }

        /// <summary>
        /// Renders only tbody rows for a later page, using the same query pipeline as Query. When
        /// there are no items, the html is empty and no placeholder row is added.
        /// </summary>
        public global::Nancy.Response QueryNextPage(dynamic o)
        {
            var request = this.Bind<ExplorerRequest>();

            var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            try
            {
                var resultsCollection = this.GetQueryResults(request, websiteAuditCrawl);

                // in some cases, we return an error if the query generation failed
                if (resultsCollection.Error.IsNotNullOrEmpty())
                {
                    // Error results use the same "results"-only shape as in Query.
                    return this.Response.AsJson(new { results = resultsCollection.Error });
                }

                var table = new StringBuilder();

                if (resultsCollection.Items.HasItems())
                {
                    BuildTableRows(resultsCollection.Hint, resultsCollection, table, request);
                }

                return this.Response.AsJson(new
                {
                    html = table.ToString(),
                    total = resultsCollection.Total,
                    headers = resultsCollection.Settings?.Columns.Select(c => c.PropertyName)
                });
            }
            catch
            {
                return this.Response.AsJson(new { html = string.Empty, total = 0, headers = string.Empty });
            }
        }

        /// <summary>
        /// Appends one tr per result item, with cells in the item's key order. The hint and the
        /// request decide which cells become links to the URL detail view, filtered reports or
        /// exports.
        /// </summary>
        private static void BuildTableRows(Hint hint, ReportQueryResults results, StringBuilder table, ExplorerRequest explorerRequest)
        {
            // A hint counts only when it has a UrlHintQuery; then Url links get the url-hint-view
            // class instead of url-view.
            var hasHint = hint != null && hint.UrlHintQuery.IsNotNullOrEmpty();

            // n can be Dictionary<string, object>
            foreach (var n in results.Items)
            {
                // An exception in one row is swallowed, so the later rows still render.
                try
                {
                    //We dont know if it's going to be a dictionary or some dynamic-type shit
                    //IDictionary<string, dynamic> return is only provided by Reports, nothing else
                    var dict = n as System.Collections.Generic.IDictionary<string, object>;
                    if (dict == null)
                    {
                        continue;
                    }

                    // Every row must have a "Url" key. Double quotes become &#34; and braces
                    // become &#123; and &#125; before the text goes into attributes and markup.
                    var url = dict["Url"].ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
                    var uri = UriUtilities.Create(url);
                    // The 64-bit hash of the full URL is passed in the filtered-list and
                    // resource-list links as the parent hash parameter.
                    var urlHash = uri.ToFullUrl().GetInt64HashCode(); //This is used to create internallinking explorer reports

                    table.Append("<tr>");

                    // Every row also needs an "Id" that converts to int; it becomes data-id for
                    // the view and export links.
                    var id = Convert.ToInt32(dict["Id"]);

                    foreach (string k in (dict.Keys))
                    {
                        //Don't need these kinds of things in the table
                        if (k == "Id" || k == "RowNumber")
                        {
                            continue;
                        }

                        var obj = dict[k];
                        var objType = obj.GetType();
                        var dataStr = obj.ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");

                        // The Url key yields two cells when links are enabled: the View button
                        // cell and the URL cell.
                        if (k == "Url")
                        {
                            if (!explorerRequest.DisableLinks)
                            {
                                //Add view button
                                table.Append($"<td class=\"view-cell\"><span class=\"ui horizontal label\"><a data-content=\"View URL Details\" class=\"ui url-view\" data-id=\"{id}\">View</a></span></td>");
                            }

                            table.Append("<td class=\"collapsing first-column url url-column\">");

                            if (explorerRequest.DisableLinks)
                            {
                                table.Append(url);
                            }
                            else
                            {
                                // The icon opens the URL through openUrl with a URL-encoded copy
                                // of the quote- and brace-escaped text.
                                table.Append("<i class=\"ui external link icon\" data-content=\"Visit: " + dataStr + "\" ng-click=\"openUrl('" + HttpUtility.UrlEncode(dataStr) + "')\"></i>");

                                // Any scheme ending in "s" gets the lock icon: "https" shows green
                                // and secure, "http" red and not secure.
                                if (uri.Scheme.EndsWith("s"))
                                {
                                    table.Append("<i class=\"green lock icon\" title=\"Secure - HTTPS\"></i>");
                                }
                                else
                                {
                                    table.Append("<i class=\"red unlock alternate icon\" title=\"Not Secure - HTTP\"></i>");
                                }

                                if (hasHint)
                                {
                                    table.Append($" <a data-content=\"View URL Details\" class=\"ui url-hint-view clipboard\" data-id=\"{id}\">{url}</a>");
                                }
                                else
                                {
                                    table.Append($" <a data-content=\"View {dataStr}\" class=\"url-view clipboard\" data-id=\"{id}\">{url}</a>");
                                }
                            }
                            table.Append("</td>");
                        }
                        else
                        {
                            // Other values become link cells when links are enabled, the text is
                            // not blank or "Not Set", the key is not Protocol, and either the key
                            // ends in "Url" or the value starts with "http".
                            if (!explorerRequest.DisableLinks && !string.IsNullOrWhiteSpace(dataStr) && dataStr != "Not Set" && k != "Protocol" && (k.EndsWith("Url") || dataStr.StartsWith("http")))
                            {
                                if (explorerRequest.DisableLinks)
                                {
                                    table.Append("<td class=\"collapsing url-column \">" + dataStr + "</td>");
                                }
                                else
                                {
                                    var urlLoc = dataStr;
                                    table.Append("<td class=\"collapsing url-column \"><i class=\"ui external link icon \" data-content=\"Visit: " + urlLoc + "\" ng-click=\"openUrl('" + HttpUtility.UrlEncode(dataStr) + "')\"></i> <span class=\"clipboard\">" + dataStr + "</span></td>");
                                }
                            }
                            else if (dataStr.Length > 60)
                            {
                                var data = dataStr;
                                var t = data.Substring(0, 60).Replace("<", "&lt;").Replace(">", "&gt;");
                                var v = "<span class=\"ui flowing\" data-content=\"" + data + "\"><i class=\"unhide icon\"></i>" + t + "...</span>";
                                table.Append("<td class=\"collapsing\">" + v + "</td>");
                            }
                            else
                            {
                                //IncomingResourceReferences
                                if (!explorerRequest.DisableLinks && k == "IncomingResourceReferences")
                                {
                                    var extraQueries = string.Empty;
                                    if (explorerRequest.HintId.IsNotNullOrEmpty())
                                    {
                                        extraQueries = "&hint=" + explorerRequest.HintId;
                                    }

                                    if (!string.IsNullOrWhiteSpace(dataStr) && dataStr != "Not Set" && dataStr.ToString() != "0")
                                    {
                                        table.Append(
                                            $@"<td class=""collapsing""><span class=""clear""><span class=""left floated"">{dataStr}</span> <a class=""right floated"" href='#/reports/filtered-url-list?resourceParentUrlHash={urlHash}{extraQueries}'><span class=""ui blue horizontal label"">View URLs</span></a></span></td>");
                                        // The continue matters because the chain below would
                                        // otherwise append a second cell for this key.
                                        continue;
                                    }
                                }

                                // Non-zero image counts link to the resource list for this row's
                                // hash, each with its own hint name.
                                if (!explorerRequest.DisableLinks && k == "ImagesWithoutAltText" && !string.IsNullOrWhiteSpace(dataStr) && dataStr != "Not Set" && dataStr != "0")
                                {
                                    table.Append(
                                        $@"<td class=""collapsing""><span class=""clear""><span class=""left floated"">{dataStr}</span> <a class=""right floated"" href='#/reports/resource-url-list?parentUrlHash={urlHash}&hint=ImagesWithoutAltTextFilter'><span class=""ui blue horizontal label"">View Images</span></a></span></td>");
                                }
                                else if (!explorerRequest.DisableLinks && k == "ImageCount" && !string.IsNullOrWhiteSpace(dataStr) && dataStr != "Not Set" && dataStr != "0")
                                {
                                    table.Append(
                                        $@"<td class=""collapsing""><span class=""clear""><span class=""left floated"">{dataStr}</span> <a class=""right floated"" href='#/reports/resource-url-list?parentUrlHash={urlHash}&hint=UrlImagesFilter'><span class=""ui blue horizontal label"">View Images</span></a></span></td>");
                                }
                                else
                                {
                                    //Internal Inlinks - link to URLs with direct inlinks to this URL, inlinks export
                                    if (!explorerRequest.DisableLinks && k == "InternalInlinkUrlCount")
                                    {
                                        var extraQueries = string.Empty;
                                        if (explorerRequest.HintId.IsNotNullOrEmpty())
                                        {
                                            extraQueries = "&hint=" + explorerRequest.HintId;
                                        }

                                        if (!string.IsNullOrWhiteSpace(dataStr) && dataStr != "Not Set" && dataStr.ToString() != "0")
                                        {
                                            table.Append("<td class=\"collapsing\"><span class=\"clear\"><span class=\"left floated\">" + dataStr + "</span> <span class=\"right floated\">");
                                            table.Append($"<a href='#/reports/filtered-url-list?linkParentUrlHash={urlHash}{extraQueries}'><span class=\"ui blue horizontal label\">View URLs</span></a>");
                                            table.Append($"<a href='javascript:void(0);' class=\"incoming-link-export\" data-id=\"{id}\"><span class=\"ui green horizontal label\">Export</span></a>");
                                            table.Append("</span></span></td>");
                                            continue;
                                        }
                                    }

                                    // Only "Not Set" values shorter than 61 characters reach here,
                                    // which covers the literal text itself.
                                    if (dataStr == "Not Set")
                                    {
                                        //This happens when we are querying something like GoogleSearchConsole missing root property
                                        //Normal table join won't get all URLs from the site, but left join will return rows with empties
                                        //We basically need to conditionally handle empties on a case-by-case basis.
                                        switch (k)
                                        {
                                            case "Sessions":
                                            case "Pageviews":
                                            case "UniquePageviews":
                                            case "BounceRate":
                                            case "PageviewsPerSession":
                                            case "AvgTimeOnPage":
                                            case "GoalConversionRateAll":
                                            case "GoalCompletionsAll":
                                            case "Users":
                                            case "EntranceRate":
                                            case "TotalImpressions":
                                            case "TotalClicks":
                                            case "AveragePosition":
                                            case "AverageCtr":
                                            case "DesktopPosition":
                                            case "DesktopClicks":
                                            case "DesktopImpressions":
                                            case "DesktopCtr":
                                            case "MobilePosition":
                                            case "MobileClicks":
                                            case "MobileImpressions":
                                            case "MobileCtr":
                                            case "TabletPosition":
                                            case "TabletClicks":
                                            case "TabletImpressions":
                                            case "TabletCtr":
                                                // These analytics and search console metrics show
                                                // "Not Found" instead of "Not Set".
                                                table.Append("<td class=\"collapsing\">Not Found</td>");
                                                break;

                                            default:
                                                table.Append("<td class=\"collapsing\">Not Set</td>");
                                                break;
                                        }
                                    }
                                    else if (k == "Ctr")
                                    {
                                        // Ctr is a fraction shown as a percentage, rounded half
                                        // away from zero: 0.12345 gives 12.35%. Unparseable text
                                        // becomes 0%.
                                        decimal.TryParse(dataStr, out decimal parsedValue);
                                        var rounded = Math.Round(parsedValue * 100, 2, MidpointRounding.AwayFromZero);
                                        table.Append($"<td class=\"collapsing\">{rounded}%</td>");
                                    }
                                    else if (k == "Position" || objType == typeof(decimal))
                                    {
                                        // Position and any decimal value are rounded to two places
                                        // half away from zero, for example 3.456 gives 3.46.
                                        decimal.TryParse(dataStr, out decimal parsedValue);
                                        var rounded = Math.Round(parsedValue, 2, MidpointRounding.AwayFromZero);
                                        table.Append($"<td class=\"collapsing\">{rounded}</td>");
                                    }
                                    else
                                    {
                                        // The raw value is HTML-encoded here rather than dataStr,
                                        // whose &#34; entities would otherwise be encoded a second
                                        // time; braces are then escaped as elsewhere.
                                        table.Append("<td class=\"collapsing\">" + HttpUtility.HtmlEncode(obj.ToString()).Replace("{", "&#123;").Replace("}", "&#125;") + "</td>");
                                    }
                                }
                            }
                        }
                    }

                    table.Append("</tr>");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds nested spans, one per URL level, around segment elements that carry the field and
        /// the prefix value for filtering. Each span's class counts down from the full URL to the
        /// scheme. On any exception, the plain URL is returned instead.
        /// </summary>
        internal static string UrlBreadcrumb(string url, long id)
        {
            try
            {
                var sb = new StringBuilder();

                var uri = UriUtilities.Create(url);
                var scheme = uri.Scheme;
                var host = uri.Host;
                var port = uri.Port;
                var query = uri.Query;
                var pathSegments = uri.Segments;
                // pathCount is the outermost level: the number of path segments, plus one when
                // there is a query string.
                var pathCount = pathSegments.Length;

                if (!string.IsNullOrEmpty(query))
                {
                    pathCount++;
                }

                // The outermost span stands for the whole URL, including the last segment or the
                // query.
                sb.Append($"<span class=\"l{pathCount}\" data-content=\"View {url}\" data-id=\"{id}\">");

                var eleCnt = pathSegments.Length;
                if (string.IsNullOrEmpty(query))
                {
                    eleCnt--;
                }

                var tempPath = string.Empty;
                // The loop starts at 1 to skip the root "/" segment, and each span filters by the
                // path prefix built so far.
                for (var i = 1; i < eleCnt; i++)
                {
                    tempPath += pathSegments[i];
                    sb.Append($"<span class=\"l{pathCount - i}\" data-content=\"Filter by {tempPath}\">");
                }

                sb.Append("<span class=\"l1\" data-content=\"Filter by " + host + " host\">");
                sb.Append("<span class=\"l0\" data-content=\"Filter by " + scheme + " protocol\">");

                var displayValue = scheme;

                // The scheme segment closes the innermost span, l0, which is opened last.
                sb.Append("<segment data-field=\"Protocol\" data-value=\"" + scheme + "\" data-filter=\"true\">" + displayValue + "://</segment>");
                sb.Append("</span>"); //scheme

                displayValue += "://" + host;
                // The boolean is written as "True" or "False"; the host gets a trailing slash only
                // when path segments follow it.
                sb.Append($"<segment data-field=\"Host\" data-value=\"{displayValue}\" data-filter=\"{pathSegments.Length == 0}\">{host}");
                if (pathSegments.Length > 1)
                {
                    sb.Append($"/");
                    displayValue += "/";
                }
                sb.Append("</segment>");
                sb.Append("</span>"); //domainname

                for (var i = 1; i < pathSegments.Length; i++)
                {
                    var urlPart = pathSegments[i];
                    displayValue += urlPart;
                    sb.Append(
                        $"<segment data-field=\"Url\" data-value=\"{displayValue}\" data-filter=\"{displayValue != url}\">{urlPart}</segment>");
                    sb.Append("</span>");
                }

                if (!string.IsNullOrEmpty(query))
                {
                    // The query closes the outermost span last, and its value equals the full URL,
                    // so its data-filter is False.
                    displayValue += query;
                    sb.Append(
                        $"<segment data-field=\"Url\" data-value=\"{displayValue}\" data-filter=\"{displayValue != url}\">{query}</segment>");
                    sb.Append("</span>");
                }

                return sb.ToString();
            }
            catch (Exception)
            {
                return url;
            }
        }
    }
}
