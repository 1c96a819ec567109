/*
 * Serves the report explorer's endpoints for one website audit crawl: column and filter metadata,
 * fixed filter option lists, and paged URL queries whose results come back as HTML table markup
 * inside JSON. Every query passes through GetQueryResults, which first calls
 * GetReportQuerySettings; that method merges a saved hint's sorts, join, predicates and columns
 * into the bound ExplorerRequest in place and settles the query type. Query then matches result
 * headers against a column spec to build the header row. BuildTableRows formats each cell by key
 * and value, handing structured-data counts to AddSearchFeaturesCells. Most handlers answer
 * failures with status 200 and an empty or error payload.
 */
using Nancy;
using Nancy.Extensions;
using Nancy.Json;
using Nancy.ModelBinding;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    /// <summary>
    /// Nancy module whose handlers are bound to route names in the constructor; it uses
    /// ProcessDatabaseSession and the crawl lookup inherited from BaseModule.
    /// GetReportQuerySettings, BuildTableRows and AddSearchFeaturesCells are static and work only
    /// on their arguments, so they hold no per-request state of the module.
    /// </summary>
    internal class ExplorerModule : BaseModule
    {
        /// <summary>
        /// Binds each handler to a route name; the session, logger and the
        /// "WebsiteAuditorReportExplorer" string are handed to BaseModule.
        /// </summary>
        public ExplorerModule(MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportExplorer")
        {
            // JsonSettings is static, so raising the maximum JSON length here applies to the whole
            // process; Query and QueryNextPage put complete HTML tables inside their JSON replies,
            // which can be very large.
            JsonSettings.MaxJsonLength = int.MaxValue;

            // The query endpoints all bind an ExplorerRequest and share GetQueryResults:
            // QueryCount reads only the total, Query returns header plus rows, and QueryNextPage
            // returns rows alone.
            Post["QueryCount"] = QueryCount;
            Post["Query"] = Query;
            Post["QueryNextPage"] = QueryNextPage;

            // Metadata endpoints describing the available columns and filters; none of them runs a
            // report query.
            Post["Columns"] = Columns;
            Post["ColumnNames"] = ColumnNames;
            Post["Filters"] = Filters;
            Post["ColumnOptions"] = ColumnOptions;

            Post["CreateQueryBuilderFilters"] = CreateQueryBuilderFilters;

            // These two are GET routes that return fixed option lists; only GetSubFilterOptions
            // reads any input, from the query string.
            Get["GetMasterFilterOptions"] = GetMasterFilterOptions;
            Get["GetSubFilterOptions"] = GetSubFilterOptions;
        }

        /// <summary>
        /// Builds query-builder filter definitions for the requested columns. Any exception from
        /// binding, the crawl lookup or the build is caught and the client receives the JSON value
        /// false, still with status 200, so callers must test for false rather than for an error
        /// status.
        /// </summary>
        private Response CreateQueryBuilderFilters(dynamic o)
        {

            try
            {
                var explorerRequest = this.Bind<ExplorerRequest>();
                // The crawl is resolved from WebsiteAuditCrawlId before any data access; it is
                // then handed to the filter builder.
                var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

                // Scope is fixed to All here, unlike ColumnOptions, Filters and Columns, which
                // derive it from the request Type.
                List<QueryFilter> queryBuilderFilters = UrlResourceQueryBuilderFilters.Build(crawl, explorerRequest.Columns, ReportUrlScope.All);

                return Response.AsJson(queryBuilderFilters, HttpStatusCode.OK);

            }
            catch { }

            // Reached only when the try block threw.
            return Response.AsJson(false, HttpStatusCode.OK);

        }

        /// <summary>
        /// Returns HTML &lt;optgroup&gt;/&lt;option&gt; markup for a column picker. Option values
        /// carry the column property name; in the Resource scope URL columns are prefixed "u." and
        /// resource columns "r.", and GetReportQuerySettings later treats any "r." column as a
        /// request for the resource join.
        /// </summary>
        private Response ColumnOptions(dynamic o)
        {
            var explorerRequest = this.Bind<ExplorerColumnRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            
            ReportUrlScope scope;
            // Maps the request's query type onto a URL scope: Internal, External and Resources map
            // one to one, and any other type, including All, falls back to ReportUrlScope.All.
            // Filters and Columns repeat the same mapping.
            switch (explorerRequest.Type)
            {
                case (ReportQueryType.Internal):
                    scope = ReportUrlScope.Internal;
                    break;
                case (ReportQueryType.External):
                    scope = ReportUrlScope.External;
                    break;
                case (ReportQueryType.Resources):
                    scope = ReportUrlScope.Resource;
                    break;
                default:
                    scope = ReportUrlScope.All;
                    break;
            }

            // Column groups come from the UrlResource model for the chosen scope, with the crawl
            // id and settings passed in.
            var columnGroups = DataBuilder.ExplorerColumnsGroups<UrlResource>(crawl.Id, scope, crawl.Settings);

            List<ExplorerColumnGroup> resourceColumnGroups = null;
            var urlTablePrefix = string.Empty;

            // Only the Resource scope adds a second column set, the Resource model's columns, and
            // marks URL columns with "u." so both tables can be told apart by prefix.
            if (scope == ReportUrlScope.Resource)
            {
                resourceColumnGroups = DataBuilder.ExplorerColumnsGroups<Resource>(crawl.Id, scope, crawl.Settings);
                urlTablePrefix = "u.";
            }

            var options = new StringBuilder();

            foreach (var group in columnGroups)
            {
                options.Append("<optgroup label=\"" + group.Name + "\">");

                // Options are listed alphabetically by display name within each group.
                foreach (var column in group.Columns.OrderBy(c => c.DisplayName))
                {
                    // Url in the URL group and HttpStatus in the HTTP Response group are left out;
                    // a column with either property name in any other group is still listed.
                    if (group.Name == "URL" && column.PropertyName == "Url")
                    {
                        continue;
                    }

                    if (group.Name == "HTTP Response" && column.PropertyName == "HttpStatus")
                    {
                        continue;
                    }

                    // Value is the prefix plus the property name, text the display name. Example:
                    // in Resource scope a column with property Title gets value u.Title; in any
                    // other scope just Title.
                    options.Append("<option value=\"" + urlTablePrefix + column.PropertyName + "\">" + column.DisplayName + "</option>");
                }

                // Resource columns are placed inside the group named exactly "Resources", and only
                // from the first resource column group. If no URL group has that name, no "r."
                // options are produced at all.
                if (group.Name == "Resources" && resourceColumnGroups != null)
                {
                    foreach (var column in resourceColumnGroups[0].Columns.OrderBy(c => c.DisplayName))
                    {
                        options.Append("<option value=\"r." + column.PropertyName + "\">" + column.DisplayName + "</option>");
                    }
                }

                options.Append("</optgroup>");
            }

            // This endpoint answers with HTML rather than JSON, unlike the other metadata
            // endpoints.
            return Response.AsHtml(options.ToString());
        }

        /// <summary>
        /// Returns filter definitions for the mapped scope as JSON, passing the request's
        /// PreloadedPredicates through to DataBuilder.Filters. The crawl lookup runs first, before
        /// ProcessDatabaseSession is used, even though its result is not read here.
        /// </summary>
        private Response Filters(dynamic o)
        {
            var explorerRequest = this.Bind<ExplorerFilterRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            ReportUrlScope scope;
            switch (explorerRequest.Type)
            {
                case (ReportQueryType.Internal):
                    scope = ReportUrlScope.Internal;
                    break;
                case (ReportQueryType.External):
                    scope = ReportUrlScope.External;
                    break;
                case (ReportQueryType.Resources):
                    scope = ReportUrlScope.Resource;
                    break;
                default:
                    scope = ReportUrlScope.All;
                    break;
            }

            return Response.AsJson(DataBuilder.Filters<UrlResource>(ProcessDatabaseSession, scope, explorerRequest.PreloadedPredicates), HttpStatusCode.OK);

        }

        /// <summary>
        /// Returns column groups for the mapped scope as JSON, leaving out groups for data the
        /// crawl's settings say was not collected.
        /// </summary>
        private Response Columns(dynamic o)
        {
            var explorerRequest = this.Bind<ExplorerColumnRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            ReportUrlScope scope;
            switch (explorerRequest.Type)
            {
                case (ReportQueryType.Internal):
                    scope = ReportUrlScope.Internal;
                    break;
                case (ReportQueryType.External):
                    scope = ReportUrlScope.External;
                    break;
                case (ReportQueryType.Resources):
                    scope = ReportUrlScope.Resource;
                    break;
                default:
                    scope = ReportUrlScope.All;
                    break;
            }

            // Unlike ColumnOptions, this uses ColumnsGroups with the whole crawl object rather
            // than ExplorerColumnsGroups with the id and settings.
            var columnGroups = DataBuilder.ColumnsGroups<UrlResource>(scope, crawl);

            var filteredGroups = new List<ExplorerColumnGroup>();
            foreach (var group in columnGroups)
            {
                // The Performance group is dropped unless the crawl's DoFrontend setting is on.
                if (group.Name == "Performance" && !crawl.Settings.DoFrontend)
                {
                    continue;
                }

                // Reads as: keep the group unless it is International and international analysis
                // was off. Example: with DoInternationalAnalysis false, a group named
                // International is skipped and every other group reaching this line is kept.
                if (!(group.Name == "International" && !crawl.Settings.DoInternationalAnalysis))
                {
                    filteredGroups.Add(group);
                }
            }

            return Response.AsJson(filteredGroups, HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns only the property names of all UrlResource columns built with the "u" prefix
        /// argument; no crawl lookup is made.
        /// </summary>
        private Response ColumnNames(dynamic o)
        {
            return Response.AsJson(DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All).Select(c => c.PropertyName).ToList(), HttpStatusCode.OK);
        }

        /// <summary>
        /// Runs one page of a report query. GetReportQuerySettings is called first on both paths,
        /// raw SQL included, so the request is already merged with its hint and rewritten (type,
        /// sort, join, columns) before the query and before callers read it again. The settings and
        /// hint are then attached to the results, which is where Query and QueryNextPage read
        /// Settings.Columns and Hint.
        /// </summary>
        internal ReportQueryResults GetQueryResults(ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            ReportQueryResults results = null;

            var querySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out Hint hint);

            // Without SQL the query is built from the settings against the "UrlResource" source;
            // with SQL the raw text is run with the crawl id and request Type, and the settings
            // only travel along on the results.
            if (explorerRequest.Sql.IsNullOrEmpty())
            {
                results = ProcessDatabaseSession.Query(new ReportQuery<UrlResource>("UrlResource", querySettings, explorerRequest.PageNumber, explorerRequest.PageSize, true, false));
            }
            else
            {
                // explorerRequest.Type here is the value GetReportQuerySettings settled, not
                // necessarily the one the client sent.
                results = ProcessDatabaseSession.Query(new ReportQuery<UrlResource>(explorerRequest.WebsiteAuditCrawlId, explorerRequest.Sql, explorerRequest.Type, explorerRequest.PageNumber, explorerRequest.PageSize, true));
            }

            // Settings and Hint are attached only when a result object came back.
            if (results != null)
            {
                results.Settings = querySettings;
                results.Hint = hint;
            }

            return results;
        }

        /// <summary>
        /// Turns an ExplorerRequest into ReportQuerySettings and mutates the request on the way, so
        /// afterwards it holds the merged hint, the resolved Type, the final column list, Join,
        /// Distinct and a default sort; Query depends on this when it reads explorerRequest.Join
        /// and Sort to build headers. Order matters: Type and defaultColumns must be settled before
        /// the settings object is constructed, since its constructor takes them, and columns are
        /// added by name last, after any ResetColumns.
        /// </summary>
        public static ReportQuerySettings<UrlResource> GetReportQuerySettings(ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl, out Hint hint)
        {
            var newColumns = new List<string>();

            // hint stays null when no HintId is given; later steps check it before reading
            // hint-only options.
            hint = null;

            if (explorerRequest.HintId.IsNotNullOrEmpty())
            {
                // Everything in this block runs only when the request names a hint; the hint is
                // loaded through a client created for this crawl.
                var hintsClient = new HintsClient(websiteAuditCrawl);
                hint = hintsClient.Get(explorerRequest.HintId);

                if (hint.Sort.HasItems())
                {
                    // Hint sorts are appended after the request's own sorts, so the request's sort
                    // keys come first in the list; with no request sorts the hint's list is used
                    // directly.
                    if (explorerRequest.Sort.HasItems())
                    {
                        explorerRequest.Sort.AddRange(hint.Sort);
                    }
                    else
                    {
                        explorerRequest.Sort = hint.Sort;
                    }
                }

                // A hint join also sets Distinct to true by default; an explicit hint.Distinct
                // value then overrides that default.
                if (hint.Join.HasValue)
                {
                    explorerRequest.Join = hint.Join;
                    explorerRequest.Distinct = true;

                    if (hint.Distinct.HasValue)
                    {
                        explorerRequest.Distinct = hint.Distinct.Value;
                    }
                }

                // With no request predicates the hint's predicate list is taken as is, so the
                // request and the hint then refer to the same list object.
                if (explorerRequest.Predicates == null)
                {
                    explorerRequest.Predicates = hint.Predicates;
                }
                else
                {
                    // Otherwise hint predicates are merged by field: one is added only if no
                    // request predicate uses the same Field. Example: request filters on
                    // HttpStatus, hint filters on HttpStatus and UrlType; only the UrlType
                    // predicate is added, so the user's HttpStatus filter is kept.
                    foreach (var newPredicate in hint.Predicates)
                    {
                        var existingPredicate = false;

                        foreach (var sPredicate in explorerRequest.Predicates)
                        {
                            if (newPredicate.Field == sPredicate.Field)
                            {
                                existingPredicate = true;
                            }
                        }

                        if (!existingPredicate)
                        {
                            explorerRequest.Predicates.Add(newPredicate);
                        }
                    }
                }

                // With a hint, Type is always recomputed from the UrlType predicate's value,
                // searched case-insensitively for Resource, then Internal, then External; the
                // first match wins, so a value containing both "Internal" and "Resource" gives
                // Resources. With no UrlType predicate, or no match, Type is set to All,
                // overriding what the client sent.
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
                    explorerRequest.Type = ReportQueryType.All;
                }

                // Hint columns are used when the client asks to keep them, or when the client has
                // neither changed the columns nor sent any.
                if (explorerRequest.KeepHintColumns || (!explorerRequest.UpdatedColumns && !explorerRequest.Columns.HasItems()))
                {
                    var hintColumns = HintsClient.GetHintColumns(hint);

                    if (hintColumns.HasItems())
                    {
                        newColumns.AddRange(hintColumns);
                    }
                }

                if (newColumns.HasItems())
                {
                    newColumns.AddRange(newColumns);
                }

                // Request columns follow the hint columns, and Distinct then drops repeats.
                // Example: hint columns URL and Title with KeepHintColumns, plus request columns
                // Title and Header1, leave URL, Title and Header1.
                if (explorerRequest.Columns.HasItems())
                {
                    newColumns.AddRange(explorerRequest.Columns);
                }

                explorerRequest.Columns = newColumns.Distinct().ToList();
            }

            // Explorer Type

            if (explorerRequest.Type == ReportQueryType.All)
            {
                // Without a hint, a UrlType predicate can still narrow an All query, with the same
                // Resource, Internal, External precedence. Unlike the hint path, no match leaves
                // the type unchanged.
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

            // Explorer Columns

            if (!explorerRequest.Columns.HasItems())
            {
                // A null or empty column list becomes an empty list so the Count check and the
                // "r." scan below can run on it.
                explorerRequest.Columns = new List<string>();
            }

            // An empty column list asks the settings for their default columns.
            var defaultColumns = explorerRequest.Columns.Count == 0;

            // UrlsOnly overrides any columns from the client or hint: a single URL column and no
            // defaults.
            if (explorerRequest.UrlsOnly)
            {
                defaultColumns = false;
                explorerRequest.Columns = new List<string>();
                explorerRequest.Columns.Add("URL");
            }

            // If no join was chosen, any column with the "r." prefix, as ColumnOptions produces
            // for resource columns, switches the query to the ResourceByUrlWithParent join; the
            // first such column is enough.
            if (!explorerRequest.Join.HasValue)
            {
                for (int i = 0; i < explorerRequest.Columns.Count; i++)
                {
                    if (explorerRequest.Columns[i].StartsWith("r."))
                    {
                        explorerRequest.Join = TableJoin.ResourceByUrlWithParent;
                        break;
                    }
                }
            }

            // The settings take the final Type and the defaultColumns flag at construction, which
            // is why both are settled above.
            var querySettings = new ReportQuerySettings<UrlResource>(websiteAuditCrawl.Id, websiteAuditCrawl.Settings.DoInternationalAnalysis, explorerRequest.Type, defaultColumns);

            if (hint != null)
            {
                // Example-link and resource-reference display flags come only from a hint; without
                // one the settings keep their own values.
                querySettings.ShowExampleLinks = hint.ShowExampleLinks;
                querySettings.ShowResourceReferences = hint.ShowResourceReferences;
            }

            if (explorerRequest.Rule != null)
            {
                // A rule from the request is added before predicates, sorts and columns.
                querySettings.AddRule(explorerRequest.Rule);
            }

            // When the client edited the columns, ResetColumns is called on the settings before
            // the named columns are added at the end.
            if (explorerRequest.UpdatedColumns)
            {
                querySettings.ResetColumns();
                querySettings.ExplorerUpdatedColumns = true;
            }

            // Predicates, already merged with the hint's, are added as one list.
            querySettings.AddPredicates(explorerRequest.Predicates);

            if (!explorerRequest.Sort.HasItems())
            {
                // Every query gets at least one sort: rowid ascending when neither request nor
                // hint supplied one. The default is written back into the request, which Query
                // reads again when marking sorted headers.
                explorerRequest.Sort = new List<Sort> { new Sort { Field = "rowid", Operator = SortOperator.Asc } };
            }

            querySettings.AddSorts(explorerRequest.Sort);


            // Default Settings
            querySettings.Join = explorerRequest.Join;
            querySettings.Distinct = explorerRequest.Distinct;
            // Columns are added by name after ResetColumns, so a reset cannot discard them.
            querySettings.AddColumnsByName(explorerRequest.Columns);
            // TemplateNumber is copied straight from the request.
            querySettings.TemplateNumber = explorerRequest.TemplateNumber;

            return querySettings;
        }

        /// <summary>
        /// Returns only the total row count as {"total": n}. It sets PageIndex and PageSize to 1
        /// and reads nothing but Total from the results; a result carrying an Error, or any
        /// exception, reports 0 rather than failing.
        /// </summary>
        public Response QueryCount(dynamic o)
        {
            var count = 0;

            try
            {
                var explorerRequest = this.Bind<ExplorerRequest>();
                explorerRequest.PageIndex = 1;
                explorerRequest.PageSize = 1;
                // The crawl lookup sits inside the try here, unlike in Query and QueryNextPage, so
                // a bad crawl id also yields a total of 0.
                var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
                var results = GetQueryResults(explorerRequest, crawl);
                if (results.Error.IsNullOrEmpty())
                {
                    count = results.Total;
                }
            }
            catch { }

            return Response.AsJson(new { total = count }, HttpStatusCode.OK);
        }

        /// <summary>
        /// Renders the first view of a query: a complete HTML table with header and rows, returned
        /// in JSON with rowCount (results.Total) and explorerCard (the property names of the
        /// settings' columns). Binding and the crawl lookup are outside the try, so failures there
        /// do not reach the empty reply at the end.
        /// </summary>
        public Response Query(dynamic o)
        {
            var explorerRequest = this.Bind<ExplorerRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            try
            {
                var results = GetQueryResults(explorerRequest, crawl);

                // A query error is shown as a one-cell table; the message is HTML-encoded inside
                // the table but sent unencoded in the error field.
                if (results.Error.IsNotNullOrEmpty())
                {
                    var errorTable = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " + HttpUtility.HtmlEncode(results.Error) + "</td></tr></table>"; ;

                    return Response.AsJson(new { error = results.Error, table = errorTable, rowCount = 0, explorerCard = string.Empty }, HttpStatusCode.OK);
                }

                // Column spec
                var columnSpec = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);
                // The spec maps result header text to property names and types. It holds all
                // UrlResource columns under the "u" prefix plus a synthetic Row Number column.
                columnSpec.Add(new Column { DisplayName = "Row Number", PropertyName = "u.RowNumber", Type = typeof(int) });

                // Joined tables add their columns under their own prefixes (a, gsc, r) so headers
                // from those tables can be matched; ResourceByUrlWithParent also exposes the
                // parent URL as p.Url. Join here already includes any hint join or "r."-column
                // join set by GetQueryResults.
                if (explorerRequest.Join.HasValue)
                {
                    switch (explorerRequest.Join)
                    {
                        case TableJoin.WappalyzerApplication:
                            var wappalyzerApplicationColumns = DataBuilder.Columns<UrlWappalyzerApplication>("a", ReportUrlScope.All);
                            columnSpec.AddRange(wappalyzerApplicationColumns);
                            break;
                        case TableJoin.GoogleSearchConsole:
                            var gscColumns = DataBuilder.Columns<GoogleSearchConsoleData>("gsc", ReportUrlScope.All);
                            columnSpec.AddRange(gscColumns);
                            break;
                        case TableJoin.ResourceByParent:
                        case TableJoin.ResourceByUrl:
                        case TableJoin.ResourceByUrlWithParent:
                            var resourceColumns = DataBuilder.Columns<Resource>("r", ReportUrlScope.All);
                            columnSpec.AddRange(resourceColumns);

                            if (explorerRequest.Join == TableJoin.ResourceByUrlWithParent)
                            {
                                columnSpec.Add(new Column { DisplayName = "Parent URL", PropertyName = "p.Url" });
                            }
                            break;
                    }
                }

                // Headers
                var table = new StringBuilder();
                // The header row is written by hand; the table classes match those of the error
                // tables.
                table.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");
                var columnCount = 0;

                // The AMP label on the URL header applies only when the hint is in the AMP section
                // and the result columns also include AmpUrl.
                var isAmpHint = results.Hint != null && results.Hint.Section == "AMP";

                if (isAmpHint)
                {
                    // Give unadjusted URL column its full title
                    isAmpHint = results.Columns.Any(c => c == "AmpUrl");
                }


                // lastHeader is the final result header; the column whose display name equals it
                // gets the last-column class below.
                var lastHeader = results.Headers.LastOrDefault();

                // A fixed Row header always comes before the data headers and is not counted in
                // columnCount.
                table.Append("<th class=\"collapsing\">Row</th>");

                foreach (string header in results.Headers)
                {
                    // Headers are matched to the spec by display name, ignoring case. An unmatched
                    // header gets no <th> at all, except URL, which falls back to a plain string
                    // Url column.
                    var column = columnSpec.FirstOrDefault(c => c.DisplayName.ToUpper() == header.ToUpper());

                    if (column == null)
                    {
                        if (header == "URL")
                        {
                            // This can happen when adding templates, as the hint always came with a URL column
                            column = new Column { DisplayName = "URL", PropertyName = "Url", Type = typeof(string) };
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Dots become underscores to form a CSS class. Example: u.Url gives u_Url,
                    // r.Url gives r_Url.
                    var headerColumnAlias = column.PropertyName.Replace(".", "_");
                    // isFirstColumn is true when this column's display name equals the final
                    // header; it selects the last-column class.
                    var isFirstColumn = lastHeader == column.DisplayName;

                    // Header class, first match wins: the main u.Url column gets first-column and
                    // a fixed width; the final column gets last-column, plus url classes if its
                    // property ends in Url; other Url-ending properties get url classes; the rest
                    // get only their alias, with a URL Rank tooltip when the display name mentions
                    // it.
                    if (column.PropertyName == "u.Url")
                    {
                        table.Append("<th class=\"first-column url url-column " + headerColumnAlias + "\" width=\"500\">");
                    }
                    else if (isFirstColumn && column.PropertyName.EndsWith("Url"))
                    {
                        table.Append("<th class=\"url url-column " + headerColumnAlias + " last-column\">");
                    }
                    else if (isFirstColumn)
                    {
                        table.Append("<th class=\"" + headerColumnAlias + " last-column\">");
                    }
                    else if (column.PropertyName.EndsWith("Url"))
                    {
                        table.Append("<th class=\"url url-column " + headerColumnAlias + "\">");
                    }
                    else
                    {
                        table.Append("<th class=\"" + headerColumnAlias + "\"");
                        
                        if (column.DisplayName.Contains("URL Rank"))
                        {
                            table.Append(" data-html=\"" + column.DisplayName + " - <a href='javascript:void(0);' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
                        }

                        table.Append(">");
                    }

                    // columnCount counts only the data headers written in this loop; it sets the
                    // colspan of the empty-results row.
                    columnCount++;

                    // Defaults for an unsorted column: grey icon, and clicking sorts descending.
                    var directionIcon = "<i class=\"grey sort icon\"></i>";
                    var newSortDirection = "Desc";
                    SortOperator? sortOperator = null;
                    var selectedAsc = string.Empty;
                    var selectedDesc = string.Empty;

                    // The current sort is found by matching Sort.Field against the column's
                    // property name, and clicking a sorted header flips it. Example: Sort [{Field:
                    // u.Title, Asc}] marks the Title header ascending, its entry in the menu
                    // selected, and its link's data-direction Desc.
                    if (explorerRequest.Sort.HasItems())
                    {
                        var sort = explorerRequest.Sort.FirstOrDefault(s => s.Field == column.PropertyName);

                        if (sort != null)
                        {
                            sortOperator = sort.Operator;

                            if (sortOperator == SortOperator.Asc)
                            {
                                selectedAsc = "selected";
                                directionIcon = "<i class=\"black sort ascending icon\"></i>";
                                newSortDirection = "Desc";
                            }
                            else
                            {
                                selectedDesc = "selected";
                                directionIcon = "<i class=\"black sort descending icon\"></i>";
                                newSortDirection = "Asc";
                            }
                        }
                    }

                    // Display text can differ from the header: AMP hints label URL as referencing
                    // the AMP page, and URL Rank headers shrink to UR; the full display name stays
                    // in the title attribute.
                    var headerDisplayText = header;

                    if (isAmpHint && headerDisplayText == "URL")
                    {
                        headerDisplayText += " (References AMP Page URL)";
                    }
                    else if (header.Contains("URL Rank"))
                    {
                        headerDisplayText = "UR";
                    }

                    // The header link carries the property name in data-field and the next
                    // direction in data-direction.
                    table.Append("<a class=\"sort\" data-direction=\"" + newSortDirection + "\" data-field=\"" + column.PropertyName + "\" title=\"" + column.DisplayName + "\" href=\"javascript:void(0);\">" + headerDisplayText + " " + directionIcon + "</a>");

                    #region Dropdown

                    // Each header also has a dropdown with explicit sort choices; the entry for
                    // the current direction gets the selected class.
                    table.Append("<div class=\"ui dropdown right icon item sort\">");
                    table.Append("<i class=\"ellipsis vertical icon\"></i>");
                    table.Append("<div class=\"menu\">");

                    // Sort icons follow the column type: alphabet for strings, content for
                    // booleans, numeric for anything else, including a column with no Type set.
                    if (column.Type == typeof(string))
                    {
                        table.Append("<a class=\"item sort " + selectedAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + selectedDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                    }
                    else if (column.Type == typeof(bool))
                    {
                        table.Append("<a class=\"item sort " + selectedAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + selectedDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                    }
                    else
                    {
                        table.Append("<a class=\"item sort " + selectedAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + selectedDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                    }

                    // Clear Sort, sent with an empty direction, appears only on the column that is
                    // currently sorted.
                    if (sortOperator.HasValue)
                    {
                        table.Append("<a class=\"item sort\" data-direction=\"\" data-field=\"" + column.PropertyName + "\"><i class=\"remove icon\"></i> Clear Sort</a>");
                    }

                    // Only the u.Url column offers freezing.
                    if (column.PropertyName == "u.Url")
                    {
                        table.Append("<a class=\"item freeze\"><i class=\"freeze snowflake icon\"></i> <span>Freeze URL Column</span></a>");
                    }

                    #endregion

                    table.Append("</div>");

                    table.Append("</th>");
                }

                table.Append("</tr></thead><tbody>");

                // Table rows
                if (results.Items.HasItems())
                {
                    // Rows come from BuildTableRows, the same code QueryNextPage uses, so the
                    // first page and later pages render the same way.
                    BuildTableRows(results.Hint, results, table, explorerRequest, crawl);
                }
                else
                {
                    // With no rows, a single cell spanning columnCount columns says no URLs were
                    // found.
                    table.Append("<tr>");
                    table.Append(string.Format("<td colspan=\"{0}\">", columnCount));
                    table.Append(string.Format("<div>No URLs found.<div>"));
                    table.Append("</td>");
                    table.Append("</tr>");
                }

                table.Append("</tbody></table>");

                // explorerCard lists the property names of the columns finally in the settings,
                // after hint merging and defaults.
                return Response.AsJson(new { table = table.ToString(), rowCount = results.Total, explorerCard = results.Settings.Columns.Select(c => c.PropertyName) }, HttpStatusCode.OK);

            }
            catch
            {
            }

            // Reached only when the try threw: an empty table and zero rows.
            return Response.AsJson(new { table = string.Empty, rowCount = 0, explorerCard = string.Empty }, HttpStatusCode.OK);

        }

        /// <summary>
        /// Fetches a further page and returns only &lt;tr&gt; markup, with no &lt;table&gt;, header
        /// or empty-result row, so an empty page yields an empty string. Unlike Query, an exception
        /// is reported with its message in the error field and in an HTML-encoded error table.
        /// </summary>
        public Response QueryNextPage(dynamic o)
        {
            var explorerRequest = this.Bind<ExplorerRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            try
            {
                // Runs through the same settings and query path as Query, using the request's page
                // number and size.
                var results = GetQueryResults(explorerRequest, crawl);

                if (results.Error.IsNotNullOrEmpty())
                {
                    return Response.AsJson(new { error = results.Error }, HttpStatusCode.OK);
                }

                // Table rows
                var table = new StringBuilder();

                if (results.Items.HasItems())
                {
                    BuildTableRows(results.Hint, results, table, explorerRequest, crawl);
                }

                // The reply has the same shape as Query's success reply, so rowCount and
                // explorerCard are read the same way.
                return Response.AsJson(new { table = table.ToString(), rowCount = results.Total, explorerCard = results.Settings.Columns.Select(c => c.PropertyName) }, HttpStatusCode.OK);

            }
            catch (Exception ex)
            {
                return Response.AsJson(new { error = ex.Message, table = "<table class=\"ui celled striped very compact table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " + HttpUtility.HtmlEncode(ex.Message) + "</td></tr></table>", rowCount = 0, explorerCard = string.Empty }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Appends one &lt;tr&gt; per result row to table. Each row must be an
        /// IDictionary&lt;string, object&gt; keyed by column name; any other item is skipped. Cells
        /// follow the dictionary's key order, and each key runs through a chain of checks where the
        /// first match writes the cell and moves to the next key. An exception inside a cell loses
        /// just that cell; one while reading the row's identifying values loses the whole row.
        /// </summary>
        private static void BuildTableRows(Hint hint, ReportQueryResults results, StringBuilder table, ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            // Each flag records whether the query's column list names that field, with or without
            // the u. prefix; when it does not, that key is left out of every row.
            var containsHttpStatus = results.Columns.Any(c => c == "HttpStatus" || c == "u.HttpStatus");
            var containsUrlType = results.Columns.Any(c => c == "UrlType" || c == "u.UrlType");
            var containsContentType = results.Columns.Any(c => c == "ContentType" || c == "u.ContentType");
            // Any column whose name contains SchemaEntities or GoogleSearchFeatures turns on the
            // structured-data badge in the URL cell and the AddSearchFeaturesCells step.
            var isStructuredData = results.Columns.Any(c => c.IndexOf("SchemaEntities") > -1 || c.IndexOf("GoogleSearchFeatures") > -1);
            var isAmpHint = hint?.Section == "AMP";

            // Each row has its own try, so a failing row does not stop the rows after it.
            foreach (var result in results.Items)
            {
                try
                {
                    if (!(result is System.Collections.Generic.IDictionary<string, object> resultAsDictionary))
                    {
                        continue;
                    }

                    // RowNumber, Url, UrlHash and Id are read before the <tr> is written, so when
                    // one of them fails the row-level catch drops the row without leaving
                    // half-written markup.
                    var rowNumber = resultAsDictionary["RowNumber"].ToString();
                    // The URL is escaped by hand for attributes and text: double quotes, braces, <
                    // and > become character references. Example: a URL containing {id} is written
                    // as &#123;id&#125;.
                    var rowUrl = resultAsDictionary["Url"].ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;").Replace("<", "&lt;").Replace(">", "&gt;");
                    // The escaped URL is also URL-encoded for the validator links in the ValidHtml
                    // and CssValid cells.
                    var rowUrlEncoded = HttpUtility.UrlEncode(rowUrl);
                    var rowUri = UriUtilities.Create(rowUrl);

                    var rowUrlHashAsString = resultAsDictionary["UrlHash"];
                    long rowUrlHash;

                    // When UrlHash is absent or not a whole number, the hash is computed from the
                    // full form of the parsed URL instead.
                    if (rowUrlHashAsString == null || !long.TryParse(rowUrlHashAsString.ToString(), out rowUrlHash))
                    {
                        rowUrlHash = rowUri.ToFullUrl().GetInt64HashCode();
                    }

                    // Id becomes the row's data-id and the urlId passed to the detail links and
                    // structured-data links.
                    var urlId = Convert.ToInt32(resultAsDictionary["Id"]);

                    int.TryParse((string)resultAsDictionary["HttpStatus"], out int httpStatus);

                    // The row carries the URL id, and the hint id when a hint is active.
                    table.Append(string.Format("<tr data-id=\"{0}\"", urlId));

                    if (hint != null)
                    {
                        table.Append(" data-hint=\"" + hint.Id + "\"");
                    }

                    table.Append(">");

                    foreach (var key in resultAsDictionary.Keys)
                    {
                        try
                        {
                            // Id and UrlHash never get a cell of their own.
                            if (key == "Id" || key == "UrlHash")
                            {
                                continue;
                            }

                            if (!containsContentType && key == "ContentType")
                            {
                                continue;
                            }

                            if (!containsUrlType && key == "UrlType")
                            {
                                continue;
                            }

                            if (!containsHttpStatus && key == "HttpStatus")
                            {
                                continue;
                            }

                            // Two escaped forms are kept: valText escapes quotes and braces only
                            // and is used where the text is measured or HTML-encoded again;
                            // valAsString also escapes apostrophes and angle brackets for direct
                            // output, including inside the single-quoted data-url attribute.
                            var val = resultAsDictionary[key];
                            // GetType needs a non-null value; a null value throws and only this
                            // cell is lost.
                            var valType = val.GetType();
                            var valText = val.ToString().Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
                            var valAsString = valText.Replace("'", "&#39;").Replace("<", "&lt;").Replace(">", "&gt;");
                            

                            // The row number cell reuses the value read before the <tr> was
                            // written.
                            if (key == "RowNumber")
                            {
                                table.Append("<td class=\"collapsing\">" + rowNumber + "</td>");
                            }
                            else if (key == "Url")
                            {
                                table.Append("<td class=\"first-column url url-column\" width=\"500\">");
                                table.Append("<div class=\"contain\">");

                                // With links disabled the URL cell shows a lock icon chosen from
                                // the scheme instead of the menu and badges; a scheme ending in s,
                                // such as https, counts as secure.
                                if (explorerRequest.DisableLinks)
                                {
                                    if (rowUri.Scheme.EndsWith("s"))
                                    {
                                        table.Append("<i class=\"green lock icon\" title=\"Secure - HTTPS\"></i>");
                                    }
                                    else
                                    {
                                        table.Append("<i class=\"red unlock alternate icon\" title=\"Not Secure - HTTP\"></i>");
                                    }

                                    // The span's title holds the whole escaped URL.
                                    table.Append("<span title=\"" + rowUrl + "\">");

                                    // URL text is cut to its first 100 characters while the title
                                    // keeps the full URL. Example: a 140-character URL shows
                                    // characters 0 to 99.
                                    if (rowUrl.Length < 100)
                                    {
                                        table.Append(rowUrl);
                                    }
                                    else
                                    {
                                        table.Append(rowUrl.Substring(0, 100));
                                    }

                                    table.Append("</span>");
                                }
                                else
                                {
                                    // With links enabled the cell starts with a context-menu
                                    // button and then at most one badge, first match wins: a
                                    // hint's UrlCardDirective, then a hint ViewSourceRegex, then
                                    // performance data for non-child hints in the Performance
                                    // section, then the structured-data view when the query has
                                    // structured-data columns.
                                    table.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");

                                    if (hint != null && hint.UrlCardDirective.IsNotNullOrEmpty())
                                    {
                                        table.Append("<a class=\"custom-url-card\" data-directive=\"" + hint.UrlCardDirective + "\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                    }
                                    else if (hint != null && hint.ViewSourceRegex.IsNotNullOrEmpty())
                                    {
                                        table.Append("<a class=\"custom-url-card\" data-directive=\"hint-viewsource\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                    }
                                    else if (hint != null && hint.ViewSourceRegex.IsNotNullOrEmpty())
                                    {
                                        table.Append("<a class=\"custom-url-card\" data-directive=\"hint-viewsource\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                    }
                                    else if (hint != null && hint.Section == "Performance" && hint.Type != HintType.ChildHint)
                                    {
                                        table.Append("<a class=\"performance-data\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Performance Data</span></a>");
                                    }
                                    else if (isStructuredData)
                                    {
                                        table.Append("<a class=\"structured-data-view\"><span class=\"ui blue horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Structured Data</span></a>");
                                    }

                                    table.Append("<span class=\"row-url\" title=\"" + rowUrl + "\">");

                                    if (rowUrl.Length < 100)
                                    {
                                        table.Append(rowUrl);
                                    }
                                    else
                                    {
                                        table.Append(rowUrl.Substring(0, 100));
                                    }

                                    table.Append("</span>");
                                }
                                
                                table.Append("</div>");
                                table.Append("</td>");

                                // The URL key is done; the remaining checks are skipped.
                                continue;
                            }

                            else if (!explorerRequest.DisableLinks && !string.IsNullOrWhiteSpace(valAsString) && valAsString != "Not Set" && (valAsString.StartsWith("https://") || valAsString.StartsWith("http://")))
                            {
                                // Any cell that contains a URL
                                table.Append("<td class=\"url-column\" data-url='" + valAsString + "'><div class=\"contain\"><span title=\"" + valAsString + "\" class=\"truncated-url\">");

                                if (valAsString.Length < 100)
                                {
                                    table.Append(valAsString);
                                }
                                else
                                {
                                    table.Append(valAsString.Substring(0, 100));
                                }

                                table.Append("</span></div></td>");


                                continue;
                            }

                            if (key == "RowNumber")
                            {
                                continue;
                            }

                            // Structured-data keys are tried only when the query has
                            // structured-data columns; AddSearchFeaturesCells returns true when it
                            // wrote the cell and false to let the value fall through to the
                            // formatting below.
                            if (isStructuredData && AddSearchFeaturesCells(table, urlId, resultAsDictionary, key, valAsString))
                            {
                                continue;
                            }

                            // Values over 85 characters, measured on valText, show their first 85
                            // characters and an ellipsis, with the full HTML-encoded text in
                            // data-content. Example: a 200-character Title is cut here, before the
                            // Title branch below is reached.
                            if (valText.Length > 85)
                            {
                                var substring = valText.Substring(0, 85);

                                var expand = "<span class=\"ui flowing\" data-content=\"" + HttpUtility.HtmlEncode(valText) + "\"><i class=\"unhide icon\"></i>" + HttpUtility.HtmlEncode(substring) + "...</span>";

                                // The flowing span holds both the short text and the full text.
                                table.Append("<td class=\"\">" + expand + "</td>");
                                continue;
                            }

                            // For the listed Web Vitals metrics the placeholder -- gets an
                            // explanatory note instead of a bare dash.
                            if (valAsString == "--" && (key == "PerformanceScore" || key == "LargestContentfulPaint" || key == "CumulativeLayoutShift" || key == "TimeToInteractive" || key == "FirstContentfulPaint" || key == "TotalBlockingTime"))
                            {
                                table.Append("<td class=\"comment\">--<span>URL was not part of the Web Vitals sample set</span></td>");
                                continue;
                            }

                            // Title, meta description and H1 text is written HTML-encoded from
                            // valText rather than from valAsString.
                            if (key == "Title" || key == "MetaDescription" || key == "Header1")
                            {
                                table.Append("<td class=\"\">" + HttpUtility.HtmlEncode(valText) + "</td>");
                                continue;
                            }

                            // The Protocol cell repeats the lock icon, chosen from the row URL's
                            // scheme rather than from this cell's value.
                            if (key == "Protocol")
                            {
                                table.Append("<td>");

                                if (rowUri.Scheme.EndsWith("s"))
                                {
                                    table.Append("<i class=\"green lock icon\" title=\"Secure - HTTPS\"></i>");
                                }
                                else
                                {
                                    table.Append("<i class=\"red unlock alternate icon\" title=\"Not Secure - HTTP\"></i>");
                                }

                                // The protocol value follows the icon.
                                table.Append(valAsString + "</td>");
                                continue;
                            }

                            // Percentile keys print as whole numbers when the value parses as an
                            // int, otherwise as their text, and get no % sign. This check comes
                            // before the percent test below, which would also match these keys
                            // because Percentile contains "percent".
                            if (key.Contains("InternalFollowedInlinkUrlPercentile"))
                            {
                                if (int.TryParse(valAsString, out int percentage))
                                {
                                    table.Append(string.Format("<td class=\"\">{0}</td>", percentage));
                                }
                                else
                                {
                                    table.Append("<td class=\"\">" + valAsString + "</td>");
                                }
                                continue;
                            }

                            // Any key containing percent or rate, ignoring case, is treated as a
                            // percentage and gets a % sign unless its value is Not Set, None or
                            // Not Found. Example: BounceRate with value 42.5 prints 42.5%. The
                            // match is by substring, so any key with rate anywhere in its name
                            // takes this path.
                            if (key.IndexOf("percent", StringComparison.InvariantCultureIgnoreCase) > -1 || key.IndexOf("rate", StringComparison.InvariantCultureIgnoreCase) > -1)
                            {
                                // This is a percentage
                                if (valAsString == "Not Set" || valAsString == "None" || valAsString == "Not Found")
                                {
                                    table.Append("<td class=\"\" >" + valAsString + "</td>");
                                }
                                else
                                {
                                    table.Append("<td class=\"\" >" + valAsString + "%</td>");
                                }
                                continue;
                            }

                            // The detail-link cells below apply only to non-empty values other
                            // than Not Set and 0, and only when links are enabled; a zero count
                            // falls through to plain output.
                            if (!string.IsNullOrWhiteSpace(valAsString) && valAsString != "Not Set" && valAsString != "0")
                            {
                                // Incoming references get a View link only when the crawl did
                                // resource analysis; it opens the url-incoming-references card for
                                // this row's urlId.
                                if (!explorerRequest.DisableLinks && key == "IncomingResourceReferences" && websiteAuditCrawl.Settings.DoResourceAnalysis)
                                {
                                    // The count is left-floated and the link right-floated, the
                                    // layout shared by the detail-link cells below.
                                    table.Append(string.Format("<td class=\"\"><span class=\"clear\"><span class=\"left floated\">{0}</span> <a class=\"right floated\" ng-click=\"openUrlDetailsCard('url-incoming-references', {1})\"><span class=\"ui basic horizontal label\">View</span></a></span></td>", valAsString, urlId));
                                    continue;
                                }

                                if (!explorerRequest.DisableLinks && key == "AccessibilityViolations")
                                {
                                    table.Append("<td class=\"\"><span class=\"clear\"><span class=\"left floated\">" + valAsString + "</span> <a class=\"right floated custom-url-card\" data-directive=\"accessibility\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                    continue;
                                }

                                if (!explorerRequest.DisableLinks && key == "ImageCount" && websiteAuditCrawl.Settings.DoResourceAnalysis)
                                {
                                    table.Append("<td class=\"\"><span class=\"clear\"><span class=\"left floated\">" + valAsString + "</span> <a class=\"right floated custom-url-card\" data-directive=\"images\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                    continue;
                                }

                                // The inlink count is placed in the left-floated span, with an
                                // empty right-floated span beside it.
                                if (!explorerRequest.DisableLinks && key == "InternalInlinkUrlCount")
                                {
                                    table.Append("<td class=\"\"><span class=\"clear\"><span class=\"left floated\">" + valAsString + "</span> <span class=\"right floated\">");
                                    table.Append("</span></span></td>");
                                    continue;
                                }

                                if (!explorerRequest.DisableLinks && key == "ImagesWithoutAltText")
                                {
                                    table.Append("<td><span class=\"clear\"><span class=\"left floated\">" + valAsString + "</span> <a class=\"right floated custom-url-card\" data-directive=\"imageswithoutalttext\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                    continue;
                                }

                                // AMP errors get the validation link only when the value parses to
                                // more than zero; other values continue to the formatting below.
                                if (!explorerRequest.DisableLinks && key == "AmpErrors")
                                {
                                    int.TryParse(valAsString, out int ampErrors);

                                    if (ampErrors > 0)
                                    {
                                        table.Append("<td><span class=\"clear\"><span class=\"left floated\">" + valAsString + "</span> <a class=\"right floated custom-url-card\" data-directive=\"ampvalidation\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                        continue;
                                    }
                                }

                                // ValidHtml and CssValid link to the W3C HTML and CSS validators,
                                // passing this row's encoded address as the document parameter.
                                if (!explorerRequest.DisableLinks && key == "ValidHtml")
                                {
                                    table.Append("<td><span class=\"clear\"><span class=\"left floated\">" + valAsString + "</span> <a class=\"right floated\" ng-click=\"openUrl('https://validator.w3.org/nu/?doc=" + rowUrlEncoded + "')\"><span class=\"ui basic horizontal label\"><i class=\"fab fa-html5\"></i> Validate</span></a></span></td>");
                                    continue;
                                }

                                if (!explorerRequest.DisableLinks && key == "CssValid")
                                {
                                    table.Append("<td><span class=\"clear\"><span class=\"left floated\">" + valAsString + "</span> <a class=\"right floated\" ng-click=\"openUrl('https://jigsaw.w3.org/css-validator/validator?uri=" + rowUrlEncoded + "')\"><span class=\"ui basic horizontal label\"><i class=\"fab fa-css3-alt\"></i> Validate</span></a></span></td>");
                                    continue;
                                }
                            }

                            // Not Set is relabelled Not Found for the traffic and search metrics
                            // listed in numeric; any other key keeps Not Set.
                            if (valAsString == "Not Set")
                            {
                                var numeric = new[] { "MobileClicks", "MobileCtr", "MobileImpressions", "MobilePosition", "TabletClicks", "TabletCtr", "TabletImpressions", "TabletPosition", "DesktopClicks", "DesktopCtr", "DesktopImpressions", "DesktopPosition", "TotalClicks", "TotalImpressions", "AverageCtr", "AveragePosition", "Pageviews", "Sessions", "PageviewsPerSession", "UniquePageviews", "BounceRate", "AvgTimeOnPage", "GoalConversionRateAll", "GoalCompletionsAll", "EntranceRate", "Users" };

                                if (numeric.Contains(key))
                                {
                                    table.Append("<td class=\"\">Not Found</td>");
                                }
                                else
                                {
                                    table.Append("<td class=\"\">Not Set</td>");
                                }
                            }
                            else if (key == "Ctr")
                            {
                                // The value is multiplied by 100 and rounded to two places,
                                // midpoint away from zero. Example: 0.12345 gives 12.35%; an
                                // unparseable value becomes 0%.
                                decimal.TryParse(valAsString, out decimal ctr);
                                decimal ctrPercentage = Math.Round(ctr * 100, 2, MidpointRounding.AwayFromZero);

                                table.Append(string.Format("<td class=\"\">{0}%</td>", ctrPercentage));
                            }
                            else if (key == "AvgTimeOnPage")
                            {
                                // Seconds are floored and shown in the TimeSpan general short
                                // format. Example: 125.7 seconds gives 0:02:05; a non-numeric
                                // value is printed as it is.
                                if (double.TryParse(valAsString, out double seconds))
                                {
                                    var timespan = new TimeSpan(0, 0, (int)Math.Floor(seconds)).ToString("g");

                                    table.Append("<td class=\"\">" + timespan + "</td>");
                                }
                                else
                                {
                                    table.Append("<td class=\"\">" + valAsString + "</td>");
                                }
                            }
                            else if (key.EndsWith("Size") || key.EndsWith("Bytes"))
                            {
                                // Size and byte keys are rounded to whole numbers, midpoint away
                                // from zero. Example: 1536.5 gives 1537; an unparseable value
                                // gives 0.
                                decimal.TryParse(valAsString, out decimal size);
                                decimal rounded = Math.Round(size, 0, MidpointRounding.AwayFromZero);

                                table.Append(string.Format("<td class=\"\">{0}</td>", (int)rounded));
                            }
                            else if (key == "Position" || valType == typeof(decimal))
                            {
                                // Position, and any value whose runtime type is decimal, is
                                // rounded to two places. Example: 3.455 gives 3.46.
                                decimal.TryParse(valAsString, out decimal position);
                                decimal s = Math.Round(position, 2, MidpointRounding.AwayFromZero);

                                table.Append(string.Format("<td class=\"\">{0}</td>", s));
                            }
                            else
                            {
                                // Everything else is printed from valAsString as it is.
                                table.Append("<td class=\"\">" + valAsString + "</td>");
                            }
                        }
                        catch (Exception)
                        {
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
        /// Builds a fixed HTML dropdown menu of Internal, External and Page Resources link groups.
        /// The HTML is passed to Response.AsJson, so the client receives it as a JSON string.
        /// </summary>
        public Response GetFilterMenu(dynamic o)
        {
            var json = new StringBuilder();
            // Menu items use relative hrefs naming URL report lists.
            json.Append("<div class='ui menu top attached data-filter' ng-show='showFilterDropdowns'>");

            json.Append("<div class='ui dropdown item'>Internal <i class='dropdown icon'></i>");
            json.Append("<div class='menu'>");
            json.Append("<a class='item' href='InternalUrls'>All</a>");
            json.Append("<a class='item' href='InternalHtmlUrls'>HTML</a>");
            json.Append("<a class='item' href='InternalNonHtmlUrls'>Downloads</a>");
            json.Append("<a class='item' href='InternalBrokenUrls'>Broken</a>");
            json.Append("<a class='item' href='InternalRedirectedUrls'>Redirects</a>");
            json.Append("</div>");
            json.Append("</div>");

            json.Append("<div class='ui dropdown item'>External <i class='dropdown icon'></i>");
            json.Append("<div class='menu'>");
            json.Append("<a class='item' href='ExternalUrls'>All</a>");
            json.Append("<a class='item' href='ExternalHtmlUrls'>HTML</a>");
            json.Append("<a class='item' href='ExternalNonHtmlUrls'>Downloads</a>");
            json.Append("<a class='item' href='ExternalBrokenUrls'>Broken</a>");
            json.Append("<a class='item' href='ExternalRedirectedUrls'>Redirects</a>");
            json.Append("</div>");
            json.Append("</div>");

            json.Append("<div class='ui dropdown item'>Page Resources <i class='dropdown icon'></i>");
            json.Append("<div class='menu'>");
            json.Append("<a class='item' href='ExternalUrls'>All</a>");
            json.Append("<div class='item'>Images <i class='dropdown icon'></i>");
            json.Append("<div class='menu'>");
            json.Append("<a class='item' href='ExternalBrokenUrls'>Broken</a>");
            json.Append("<a class='item' href='ExternalBrokenUrls'>Broken</a>");
            json.Append("<a class='item' href='ExternalBrokenUrls'>Broken</a>");
            json.Append("</div>");
            json.Append("<a class='item' href='ExternalRedirectedUrls'>Redirects</a>");
            json.Append("</div>");
            json.Append("</div>");

            return Response.AsJson(json.ToString(), HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns the fixed list of master filter categories; each value is a key that
        /// GetSubFilterOptions switches on. The array is written by hand as text and then passed to
        /// Response.AsJson, so it arrives as a JSON string containing the array text.
        /// </summary>
        public Response GetMasterFilterOptions(dynamic o)
        {
            var json = new StringBuilder();

            json.Append("[");
            // Only Internal carries selected:true.
            json.Append("{ \"name\": \"Internal\", \"value\": \"Internal\", \"selected\": true },");
            json.Append("{ \"name\": \"External\", \"value\": \"External\"},");
            json.Append("{ \"name\": \"Page Resources\", \"value\": \"Resources\"},");
            json.Append("{ \"name\": \"Security\", \"value\": \"Security\"},");
            json.Append("{ \"name\": \"Page Titles\", \"value\": \"PageTitles\"},");
            json.Append("{ \"name\": \"Meta Descriptions\", \"value\": \"MetaDescriptions\"},");
            json.Append("{ \"name\": \"Headers\", \"value\": \"Headers\"},");
            json.Append("{ \"name\": \"Robots Directives\", \"value\": \"RobotsDirectives\"},");
            json.Append("{ \"name\": \"Canonicals\", \"value\": \"Canonicals\"}");
            json.Append("]");

            return Response.AsJson(json.ToString(), HttpStatusCode.OK);
        }

        /// <summary>
        /// Returns the sub-filter options for the master category named in the option query
        /// parameter, as hand-written JSON text. Each list starts with an All entry marked
        /// selected. An absent or unknown option matches no case and yields the text [].
        /// </summary>
        public Response GetSubFilterOptions(dynamic o)
        {
            // The dynamic query value is converted to a string, null when the parameter is absent.
            string option = Request.Query["option"];

            var json = new StringBuilder();

            json.Append("[");

            switch (option)
            {
                case "Internal":
                    json.Append("{\"name\": \"All\", \"value\": \"InternalUrls\", \"selected\": true},");
                    json.Append("{\"name\": \"HTML\",\"value\": \"InternalHtmlUrls\"},");
                    json.Append("{\"name\": \"Downloads\",\"value\": \"InternalNonHtmlUrls\"},");
                    json.Append("{\"name\": \"Broken\", \"value\": \"InternalBrokenUrls\"},");
                    json.Append("{\"name\": \"Redirects\", \"value\": \"InternalRedirectedUrls\"}");
                    break;

                case "External":
                    json.Append("{\"name\": \"All\", \"value\": \"ExternalUrls\", \"selected\": true},");
                    json.Append("{\"name\": \"HTML\",\"value\": \"ExternalHtmlUrls\"},");
                    json.Append("{\"name\": \"Downloads\",\"value\": \"ExternalNonHtmlUrls\"},");
                    json.Append("{\"name\": \"Broken\",\"value\": \"ExternalBrokenUrls\"},");
                    json.Append("{\"name\": \"Redirects\",\"value\": \"ExternalRedirectedUrls\"}");
                    break;

                case "Resources":
                    json.Append("{\"name\": \"All\", \"value\": \"ResourceUrls\", \"selected\": true},");
                    json.Append("{\"name\": \"Broken\",\"value\": \"ResourceBrokenUrls\"},");
                    json.Append("{\"name\": \"Redirects\",\"value\": \"ResourceRedirectedUrls\"},");
                    json.Append("{\"name\": \"JavaScript\",\"value\": \"ResourceJavaScriptUrls\"},");
                    json.Append("{\"name\": \"CSS\",\"value\": \"ResourceCssUrls\"},");
                    json.Append("{\"name\": \"Images\",\"value\": \"ResourceImagesUrls\"},");
                    json.Append("{\"name\": \"Images Over 100Kb\",\"value\": \"ResourceImagesUrls\"},");
                    json.Append("{\"name\": \"Images Missing Alt Text\",\"value\": \"ResourceImagesUrls\"}");
                    break;

                case "Security":
                    json.Append("{\"name\": \"All\", \"value\": \"SecurityUrls\", \"selected\": true},");
                    json.Append("{\"name\": \"HTTP URLs\",\"value\": \"HttpUrls\"},");
                    json.Append("{\"name\": \"HTTPS URLs linking to an HTTP URL\",\"value\": \"HttpsUrlLinkingToHttpUrl\"},");
                    json.Append("{\"name\": \"Loads Mixed Content\",\"value\": \"LoadsUnsecureResources\"},");
                    json.Append("{\"name\": \"URLs with links vulnerable to tabnapping\",\"value\": \"HasVulnerableLinks\"}");
                    break;

                case "PageTitles":
                    json.Append("{\"name\": \"All\", \"value\": \"PageTitles\", \"selected\": true},");
                    json.Append("{\"name\": \"Title tag is missing\", \"value\": \"TitleMissing\"},");
                    json.Append("{\"name\": \"Title tag is empty\", \"value\": \"TitleEmpty\"},");
                    json.Append("{\"name\": \"Title tag is too long\", \"value\": \"TitleTooLong\"},");
                    json.Append("{\"name\": \"Title tag is too short\", \"value\": \"TitleTooShort\"}");
                    break;

                case "MetaDescriptions":
                    json.Append("{\"name\": \"All\", \"value\": \"MetaDescriptions\", \"selected\": true},");
                    json.Append("{\"name\": \"Meta description is missing\", \"value\": \"MetaDescriptionMissing\"},");
                    json.Append("{\"name\": \"Meta description is empty\", \"value\": \"MetaDescriptionEmpty\"},");
                    json.Append("{\"name\": \"Meta description is too long\", \"value\": \"MetaDescriptionTooLong\"},");
                    json.Append("{\"name\": \"Meta description is too short\", \"value\": \"MetaDescriptionTooShort\"}");
                    break;

                case "Headers":
                    json.Append("{\"name\": \"All\", \"value\": \"Header1s\", \"selected\": true},");
                    json.Append("{\"name\": \"H1 is missing\", \"value\": \"Header1Missing\"},");
                    json.Append("{\"name\": \"H1 is empty\", \"value\": \"Header1Empty\"},");
                    json.Append("{\"name\": \"H1 is too long\", \"value\": \"Header1TooLong\"},");
                    json.Append("{\"name\": \"H1 is too short\", \"value\": \"Header1TooShort\"}");
                    break;

                case "RobotsDirectives":
                    json.Append("{\"name\": \"All\", \"value\": \"IndexabilityUrls\", \"selected\": true},");
                    json.Append("{\"name\": \"Indexable\", \"value\": \"IndexableHtmlUrls\"},");
                    json.Append("{\"name\": \"Not Indexable\", \"value\": \"NonIndexableHtmlUrls\"},");
                    json.Append("{\"name\": \"Noindex\", \"value\": \"UrlsByNoindexIndexableStatus\"},");
                    json.Append("{\"name\": \"Noindex Nofollow\", \"value\": \"NoindexNofollowUrls\"},");
                    json.Append("{\"name\": \"Nofollow\", \"value\": \"UrlsByNofollowIndexableStatus\"},");
                    json.Append("{\"name\": \"Disallowed\", \"value\": \"InternalDisallowedUrls\"}");
                    break;

                case "Canonicals":
                    json.Append("{\"name\": \"All\", \"value\": \"Canonicals\", \"selected\": true},");
                    json.Append("{\"name\": \"Missing\", \"value\": \"Header1Missing\"}");
                    break;
            }

            // Every case writes its last entry without a trailing comma, so the array is
            // well-formed once the bracket closes it.
            json.Append("]");

            return Response.AsJson(json.ToString(), HttpStatusCode.OK);
        }

        /// <summary>
        /// Writes a structured-data cell whose value is a link calling openStructuredData for the
        /// row's urlId, and returns true; returns false when the value is 0 or the key is not one
        /// it knows, leaving the caller to format the value. Aggregate keys pass explorerType
        /// Object or Property with schema or search-feature flags; per-type keys pass the search
        /// feature's label, and Failed variants also set hasSearchFeatureErrors.
        /// </summary>
        private static bool AddSearchFeaturesCells(StringBuilder table, int urlId, IDictionary<string, object> resultAsDictionary, string key, string value)
        {
            // Zero counts get no link.
            if (value == "0")
            {
                return false;
            }

            if (key == "SchemaEntities")
            {
                // Doubled braces in these interpolated strings are literal braces, so the output
                // is an object literal such as {explorerType:'Object', urlId:42, hasSchema:true}.
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSchema:true}})\">{value}</a></td>");
                return true;
            }
            // Failed schema entities and schema validation errors open the Property view with
            // hasSchemaErrors set; passed entities open the Object view with it cleared.
            if (key == "FailedSchemaEntities" || key == "SchemaValidationErrors")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Property', urlId:{urlId}, hasSchema:true, hasSchemaErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "PassedSchemaEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSchema:true, hasSchemaErrors:false}})\">{value}</a></td>");
                return true;
            }
            // Search-feature counts follow the same pattern, with errors and warnings opening the
            // Property view.
            if (key == "GoogleSearchFeatures")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSearchFeatures:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedGoogleSearchFeatures" || key == "GoogleSearchFeatureValidationErrors")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Property', urlId:{urlId}, hasSearchFeatures:true, hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "GoogleSearchFeatureValidationWarnings")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Property', urlId:{urlId}, hasSearchFeatures:true, hasSearchFeatureWarnings:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "PassedGoogleSearchFeatures")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSearchFeatures:true, hasSearchFeatureErrors:false}})\">{value}</a></td>");
                return true;
            }
            // Per-feature counts open the Object view filtered by googleSearchFeature; the label
            // is fixed per key, e.g. FaqEntities passes FAQPage and QAEntities passes Q&A.
            if (key == "ArticleEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Article'}})\">{value}</a></td>");
                return true;
            }
            if (key == "BookEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Book'}})\">{value}</a></td>");
                return true;
            }
            if (key == "BreadcrumbEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Breadcrumb'}})\">{value}</a></td>");
                return true;
            }
            if (key == "CarouselEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Carousel'}})\">{value}</a></td>");
                return true;
            }
            if (key == "CourseEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Course'}})\">{value}</a></td>");
                return true;
            }
            if (key == "DatasetEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Dataset'}})\">{value}</a></td>");
                return true;
            }
            if (key == "EmployerAggregateRatingEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Employer Aggregate Rating'}})\">{value}</a></td>");
                return true;
            }
            if (key == "EstimatedSalaryEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Estimated Salary'}})\">{value}</a></td>");
                return true;
            }
            if (key == "EventEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Event'}})\">{value}</a></td>");
                return true;
            }
            if (key == "FactCheckEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Fact Check'}})\">{value}</a></td>");
                return true;
            }
            if (key == "FaqEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'FAQPage'}})\">{value}</a></td>");
                return true;
            }
            if (key == "HowToEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'How-to'}})\">{value}</a></td>");
                return true;
            }
            if (key == "ImageEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'ImageObject'}})\">{value}</a></td>");
                return true;
            }
            if (key == "JobPostingEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Job Posting'}})\">{value}</a></td>");
                return true;
            }
            if (key == "JobTrainingEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Job Training'}})\">{value}</a></td>");
                return true;
            }
            if (key == "LocalBusinessEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Local Business'}})\">{value}</a></td>");
                return true;
            }
            if (key == "LogoEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Logo'}})\">{value}</a></td>");
                return true;
            }
            if (key == "MovieEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Movie'}})\">{value}</a></td>");
                return true;
            }
            if (key == "ProductEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Product'}})\">{value}</a></td>");
                return true;
            }
            if (key == "QAEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Q&A'}})\">{value}</a></td>");
                return true;
            }
            if (key == "RecipeEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Recipe'}})\">{value}</a></td>");
                return true;
            }
            if (key == "ReviewSnippetEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Review'}})\">{value}</a></td>");
                return true;
            }
            if (key == "SitelinksSearchBoxEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Sitelinks Search Box'}})\">{value}</a></td>");
                return true;
            }
            if (key == "SoftwareAppEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Software App'}})\">{value}</a></td>");
                return true;
            }
            if (key == "SpeakableEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Speakable'}})\">{value}</a></td>");
                return true;
            }
            if (key == "VideoEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Video'}})\">{value}</a></td>");
                return true;
            }
            // Failed per-feature counts pass the same labels as above plus
            // hasSearchFeatureErrors:true.
            if (key == "FailedArticleEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Article', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedBookEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Book', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedBreadcrumbEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Breadcrumb', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedCarouselEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Carousel', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedCourseEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Course', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedDatasetEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Dataset', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedEmployerAggregateRatingEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Employer Aggregate Rating', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedEstimatedSalaryEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Estimated Salary', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedEventEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Event', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedFactCheckEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Fact Check', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedFaqEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'FAQPage', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedHowToEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'How-to', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedImageEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'ImageObject', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedJobPostingEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Job Posting', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedJobTrainingEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Job Training', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedLocalBusinessEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Local Business', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedLogoEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Logo', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedMovieEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Movie', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedProductEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Product', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedQAEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Q&A', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedRecipeEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Recipe', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedReviewSnippetEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Review', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedSitelinksSearchBoxEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Sitelinks Search Box', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedSoftwareAppEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Software App', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedSpeakableEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Speakable', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            if (key == "FailedVideoEntities")
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Video', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            // Keys not listed fall through to the caller's generic formatting.
            return false;
        }
    }
}
