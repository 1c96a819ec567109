/*
 * Serves the URL explorer for one website audit crawl. Metadata endpoints return column groups,
 * filters and option lists, and Query and QueryCount run a paged report query and send the results
 * back inside JSON as an HTML table string. Crawl-scoped actions first call
 * GetWebsiteAuditCrawlAndCreateDatabaseSession, and later sitemap lookups read from
 * this.ProcessDatabaseSession. GetQueryResults rewrites sitemap-text rules, merges hint settings
 * into the request through GetReportQuerySettings, and runs either a built query or raw SQL. Query
 * renders the header row and hands body cells to BuildTableRows. GetReportQuerySettings changes
 * the incoming ExplorerRequest in place, so later steps see the hint's type, join, sorts and
 * columns.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Hints;
using Dalrotix.Core.LostAndFound;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Performance;
using Dalrotix.Core.WebsiteAuditor.Performance.Queries;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;
#endregion

namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Most actions take a JSON body by POST. GetMasterFilterOptions and GetSubFilterOptions use GET,
/// and ColumnNames and GetFilterMenu take no input. Responses are either JSON or raw HTML fragments
/// built with StringBuilder.
/// </summary>
public class WebsiteAuditorReportExplorerController : BaseController
    {
        public WebsiteAuditorReportExplorerController()
        {
            // Rebinds the inherited logger with this controller's type as context, so the errors
            // logged by CreateQueryBuilderFilters and Query are tagged with it.
            this.Logger = this.Logger.ForContext(this.GetType());
        }
     
        /// <summary>
        /// Builds query-builder filter definitions for the requested columns. The scope is always
        /// ReportUrlScope.All, whatever type the request carries.
        /// </summary>
        [HttpPost]
        public IActionResult CreateQueryBuilderFilters([FromBody] ExplorerRequest explorerRequest)
        {
            try
            {
                var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);
                // Runs after the crawl lookup, because that lookup prepares the database session
                // this sitemap query reads from. The sitemap URL list is handed to the filter
                // builder together with the crawl and the requested columns.
                var xmlSitemaps = this.ProcessDatabaseSession.Query(new FetchXmlSitemapUrlsQuery());
                var filters = UrlResourceQueryBuilderFilters.Build(websiteAuditCrawl, xmlSitemaps, explorerRequest.Columns, ReportUrlScope.All);

                return Json(filters);
            }
            catch (System.Exception ex)
            {
                // Any failure in the lookup, the query or the filter build is logged with the
                // crawl id. Control then falls through to Json(false), so the client gets the
                // literal false instead of a filter object.
                this.Logger.Error(ex, "Error creating website auditor query builder filters for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);
            }

            return Json(false);
        }

        /// <summary>
        /// Returns a raw HTML fragment of optgroup and option elements, not JSON, for a column
        /// picker. Option values are property names, prefixed when the extra table columns are
        /// mixed in.
        /// </summary>
        [HttpPost]
        public IActionResult ColumnOptions([FromBody] ExplorerColumnRequest columnRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(columnRequest.WebsiteAuditCrawlId, false);
            
            ReportUrlScope urlScope;

            // Maps the request's query type to a URL scope. Internal, External and Resources map
            // one to one, and any other value, All included, becomes ReportUrlScope.All. Filters
            // and Columns repeat the same mapping, so a new query type has to be added in all
            // three places.
            switch (columnRequest.Type)
            {
                case ReportQueryType.Internal:
                    urlScope = ReportUrlScope.Internal;
                    break;
                case ReportQueryType.External:
                    urlScope = ReportUrlScope.External;
                    break;
                case ReportQueryType.Resources:
                    urlScope = ReportUrlScope.Resource;
                    break;
                default:
                    urlScope = ReportUrlScope.All;
                    break;
            }

            // This prefix goes in front of every base column's option value. It stays empty unless
            // search-console columns or resource columns are added. In that case it becomes "u.",
            // so that base columns are qualified next to the "gsc." and "r." options and can be
            // told apart.
            var explorerOtherType = string.Empty;

            var columnGroups = DataBuilder.ExplorerColumnsGroups<UrlResource>(urlScope, websiteAuditCrawl).ToList();

            List<ExplorerColumnGroup> searchConsoleGroups = null;

            // Search-console columns are offered only when the crawl was run with that data source
            // enabled. Only the first returned group is read later.
            if (websiteAuditCrawl.Settings.DoGoogleSearchConsole)
            {
                searchConsoleGroups = DataBuilder.ExplorerColumnsGroups<GoogleSearchConsoleData>(urlScope, websiteAuditCrawl).ToList();
                explorerOtherType = "u.";
            }

            List<ExplorerColumnGroup> resourcesGroups = null;

            // Resource columns are offered only for the Resources query type. As with
            // search-console columns, only the first group is used.
            if (urlScope == ReportUrlScope.Resource)
            {
                resourcesGroups = DataBuilder.ExplorerColumnsGroups<Resource>(urlScope, websiteAuditCrawl).ToList();
                explorerOtherType = "u.";
            }

            StringBuilder columnsHtml = new StringBuilder();

            // Options in each group are sorted by display name with a case-insensitive comparer,
            // so the picker order does not depend on how the column builder ordered them.
            foreach (var colGroup in columnGroups)
            {
                columnsHtml.Append($"<optgroup label=\"{colGroup.Name}\">");

                foreach (var option in colGroup.Columns.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
                {
                    // The URL column of the URL group and the HttpStatus column of the HTTP
                    // Response group are left out of the picker. Group names are compared
                    // case-insensitively. The HttpStatus property name is compared with an exact,
                    // case-sensitive comparison.
                    if (string.Equals(colGroup.Name, "URL", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(option.PropertyName, "Url", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (string.Equals(colGroup.Name, "HTTP Response", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(option.PropertyName, "HttpStatus", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    columnsHtml.Append(@$"<option value=""{explorerOtherType}{option.PropertyName}"">{option.DisplayName}</option>");
                }

                // Resource columns are placed inside the existing Resources group instead of a
                // group of their own, each with an "r." prefix. If no base group is named
                // Resources, they are not written at all.
                if (string.Equals(colGroup.Name, "Resources", StringComparison.OrdinalIgnoreCase) && resourcesGroups != null)
                {
                    foreach (var option in resourcesGroups[0].Columns.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
                    {
                        columnsHtml.Append(@$"<option value=""r.{option.PropertyName}"">{option.DisplayName}</option>");
                    }
                }

                // Search-console columns are placed inside the Keywords group with a "gsc."
                // prefix. A property named X becomes the option value "gsc.X", while a base
                // property in the same list becomes "u.X".
                if (string.Equals(colGroup.Name, "Keywords", StringComparison.OrdinalIgnoreCase) && searchConsoleGroups != null)
                {
                    foreach (var option in searchConsoleGroups[0].Columns.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase))
                    {
                        columnsHtml.Append(@$"<option value=""gsc.{option.PropertyName}"">{option.DisplayName}</option>");
                    }
                }

                columnsHtml.Append("</optgroup>");
            }

            return Content(columnsHtml.ToString());
        }

        /// <summary>
        /// Returns filter definitions for the mapped scope. The request's preloaded predicates are
        /// passed through to DataBuilder.Filters along with the process database session.
        /// </summary>
        [HttpPost]
        public IActionResult Filters([FromBody] ExplorerFilterRequest filterRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(filterRequest.WebsiteAuditCrawlId, false);

            ReportUrlScope urlScope;

            switch (filterRequest.Type)
            {
                case ReportQueryType.Internal:
                    urlScope = ReportUrlScope.Internal;
                    break;
                case ReportQueryType.External:
                    urlScope = ReportUrlScope.External;
                    break;
                case ReportQueryType.Resources:
                    urlScope = ReportUrlScope.Resource;
                    break;
                default:
                    urlScope = ReportUrlScope.All;
                    break;
            }

            var filters = DataBuilder.Filters<UrlResource>(this.ProcessDatabaseSession, urlScope, websiteAuditCrawl, filterRequest.PreloadedPredicates);

            return Json(filters);
        }

        /// <summary>
        /// Returns column groups as JSON for the mapped scope, with groups removed when the crawl
        /// did not collect their data.
        /// </summary>
        [HttpPost]
        public IActionResult Columns([FromBody] ExplorerColumnRequest columnRequest)
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(columnRequest.WebsiteAuditCrawlId, false);

            ReportUrlScope urlScope;

            switch (columnRequest.Type)
            {
                case ReportQueryType.Internal:
                    urlScope = ReportUrlScope.Internal;
                    break;
                case ReportQueryType.External:
                    urlScope = ReportUrlScope.External;
                    break;
                case ReportQueryType.Resources:
                    urlScope = ReportUrlScope.Resource;
                    break;
                default:
                    urlScope = ReportUrlScope.All;
                    break;
            }

            var columns = DataBuilder.ColumnsGroups<UrlResource>(urlScope, websiteAuditCrawl);

            var filteredColumns = new List<ExplorerColumnGroup>();

            foreach (var column in columns)
            {
                // A group named Performance is dropped unless the crawl ran its frontend step, and
                // a group named International is dropped unless international analysis ran. Names
                // are matched case-insensitively, and every other group is kept in its original
                // order.
                if (string.Equals(column.Name, "Performance", StringComparison.OrdinalIgnoreCase) &&
                    !websiteAuditCrawl.Settings.DoFrontend)
                {
                    continue;
                }

                if (string.Equals(column.Name, "International", StringComparison.OrdinalIgnoreCase) &&
                    !websiteAuditCrawl.Settings.DoInternationalAnalysis)
                {
                    continue;
                }

                filteredColumns.Add(column);
            }

            return Json(filteredColumns);
        }

        [HttpPost]
        public IActionResult ColumnNames()
        {
            var columns = DataBuilder.Columns<UrlResource>("u").Select(c => c.PropertyName).ToList();

            return Json(columns);
        }

        /// <summary>
        /// Runs the explorer query for one request and returns the results with the settings and
        /// hint attached. Steps run in this order: sitemap rules are rewritten, settings are built
        /// (which also changes explorerRequest), a scoped session is leased, the query runs, and
        /// the results are annotated.
        /// </summary>
        internal ReportQueryResults GetQueryResults(ExplorerRequest explorerRequest,
            WebsiteAuditCrawl websiteAuditCrawl)
        {
            ReportQueryResults queryResults = null;

            // Sitemap rules are rewritten before the settings are built, because
            // GetReportQuerySettings copies the rule into the settings. The rewrite swaps child
            // rules inside the request's rule tree in place. Only rules nested under a group are
            // replaced; a root rule with no children is left as it is.
            if (explorerRequest.Rule != null && ContainsSitemapUrlHashRule(explorerRequest.Rule))
            {
                RewriteSitemapUrlHashTextRules(explorerRequest.Rule, this.ProcessDatabaseSession);
            }

            Hint hint;
            var settings =
                GetReportQuerySettings(explorerRequest, websiteAuditCrawl, out hint);

            // The session is leased for this call only and released when the method returns,
            // because of the using declaration. The queries below run on this leased session, not
            // on this.ProcessDatabaseSession.
            using var _processDatabaseSessionLease =
                ProcessDatabaseSessionCache.AcquireScoped(websiteAuditCrawl, Logger);
            var processDatabaseSession = _processDatabaseSessionLease.Session;

            // With no SQL text, the query is built from the merged settings against the
            // UrlResource source, with the request's paging and count flag. With SQL text, the raw
            // SQL is run with the crawl id, query type and paging, and the settings object is
            // attached to the results only afterwards.
            if (explorerRequest.Sql.IsNullOrEmpty())
            {
                queryResults = processDatabaseSession.QueryWithAttach(
                    new ReportQuery<UrlResource>("UrlResource", settings, explorerRequest.PageNumber,
                        explorerRequest.PageSize, true, false, explorerRequest.DisableCount));
            }
            else
            {
                queryResults = processDatabaseSession.QueryWithAttach(new ReportQuery<UrlResource>(
                    explorerRequest.WebsiteAuditCrawlId,
                    explorerRequest.Sql,
                    explorerRequest.Type,
                    explorerRequest.PageNumber,
                    explorerRequest.PageSize, true, explorerRequest.DisableCount));
            }

            // Attaching the settings and hint lets Query read Settings.Columns for the response
            // and Hint.Section for header and cell styling.
            if (queryResults != null)
            {
                queryResults.Settings = settings;
                queryResults.Hint = hint;
            }

            return queryResults;
        }

        /// <summary>
        /// Merges an optional hint into the request and then builds the query settings from it. The
        /// request object is changed in place: its sorts, join, distinct flag, predicates, type and
        /// columns may all be rewritten, and callers see those changes afterwards. The hint itself
        /// is returned through the out parameter, or null when no hint id was given.
        /// </summary>
        public static ReportQuerySettings<UrlResource> GetReportQuerySettings(
            ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl,
            out Hint hint)
        {
            var columns = new List<string>();

            hint = null;

            if (explorerRequest.HintId.IsNotNullOrEmpty())
            {
                var client = new HintsClient(websiteAuditCrawl);
                hint = client.Get(explorerRequest.HintId);

                // Hint sorts are added after any sorts the request already has, so the user's
                // sorts come first in the list. With no request sorts, the hint's sorts are copied
                // into a new list.
                if (hint.Sort.HasItems())
                {
                    if (explorerRequest.Sort.HasItems())
                    {
                        explorerRequest.Sort.AddRange(hint.Sort);
                    }
                    else
                    {
                        explorerRequest.Sort = hint.Sort?.ToList();
                    }
                }

                // A hint that names a join also turns on distinct rows. The hint can override that
                // with its own Distinct value.
                if (hint.Join.HasValue)
                {
                    explorerRequest.Join = hint.Join;
                    explorerRequest.Distinct = true;

                    if (hint.Distinct != null)
                    {
                        explorerRequest.Distinct = hint.Distinct.Value;
                    }
                }

                // Hint predicates are merged in only for fields the request does not already
                // filter on, compared case-insensitively. If the request filters on UrlType and
                // the hint has UrlType and HttpStatus predicates, only HttpStatus is added, and
                // the user's UrlType wins. With no request predicates, the hint's list is copied
                // in whole.
                if (explorerRequest.Predicates == null)
                {
                    explorerRequest.Predicates = hint.Predicates?.ToList();
                }
                else
                {
                    foreach (var p in hint.Predicates)
                    {
                        var exists = false;

                        foreach (var pr in explorerRequest.Predicates)
                        {
                            if (string.Equals(p.Field, pr.Field, StringComparison.OrdinalIgnoreCase))
                            {
                                exists = true;
                            }
                        }

                        if (exists == false)
                        {
                            explorerRequest.Predicates.Add(p);
                        }
                    }
                }
                
                // When a hint is used, the query type is worked out again from the UrlType
                // predicate value by substring. Resource is checked first, then Internal, then
                // External, and the type falls back to All. Because the value is matched by
                // substring, a value containing both Resource and Internal becomes Resources. This
                // replaces whatever type the client sent.
                var urlTypePredicate = explorerRequest.Predicates.FirstOrDefault(p => string.Equals(p.Field, "UrlType", StringComparison.OrdinalIgnoreCase));

                if (urlTypePredicate != null && urlTypePredicate.Value.ToString()?.IndexOf("Resource", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Resources;
                }
                else if (urlTypePredicate != null && urlTypePredicate.Value.ToString()?.IndexOf("Internal", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Internal;
                }
                else if (urlTypePredicate != null && urlTypePredicate.Value.ToString()?.IndexOf("External", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.External;
                }
                else
                { 
                    explorerRequest.Type = ReportQueryType.All;
                }

                // Hint columns are used when the client asks to keep them, or when the user has
                // not edited columns and sent none.
                if (explorerRequest.KeepHintColumns ||
                    (!explorerRequest.UpdatedColumns && !explorerRequest.Columns.HasItems()))
                {
                    var hintColumns = HintsClient.GetHintColumns(hint);

                    if (hintColumns.HasItems())
                    {
                        columns.AddRange(hintColumns);
                    }
                }

                if (columns.HasItems())
                {
                    columns.AddRange(columns);
                }

                if (explorerRequest.Columns.HasItems())
                {
                    columns.AddRange(explorerRequest.Columns);
                }

                // Every field a filter rule refers to is added as a column, so filtered values are
                // visible in the table. Duplicates are then removed by exact comparison, keeping
                // the first occurrence. Hint columns therefore come before request columns, which
                // come before rule fields.
                GetRuleColumns(explorerRequest.Rule, columns);
                explorerRequest.Columns = columns.Distinct(StringComparer.Ordinal).ToList();
            }

            // This runs with or without a hint. A request typed All is narrowed by a UrlType
            // predicate in the same Resource, Internal, External order. Unlike the hint branch, no
            // match leaves the type at All. Predicates must not be null when the type is All.
            if (explorerRequest.Type == ReportQueryType.All)
            {
                var urlTypePredicate = explorerRequest.Predicates.FirstOrDefault(p => string.Equals(p.Field, "UrlType", StringComparison.OrdinalIgnoreCase));

                if (urlTypePredicate != null && urlTypePredicate.Value.ToString()?.IndexOf("Resource", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Resources;
                }
                else if (urlTypePredicate != null && urlTypePredicate.Value.ToString()?.IndexOf("Internal", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.Internal;
                }
                else if (urlTypePredicate != null && urlTypePredicate.Value.ToString()?.IndexOf("External", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    explorerRequest.Type = ReportQueryType.External;
                }
            }

            // A null or empty column list is replaced with a fresh empty list. defaultColumns is
            // then true exactly when nothing was selected, and the settings constructor receives
            // that flag.
            if (!explorerRequest.Columns.HasItems())
            {
                explorerRequest.Columns = new List<string>();
            }

            var defaultColumns = explorerRequest.Columns.Count == 0;

            // A URLs-only request discards any column selection, keeps the single column "URL",
            // and turns off default columns.
            if (explorerRequest.UrlsOnly)
            {
                defaultColumns = false;
                explorerRequest.Columns = new List<string>();
                explorerRequest.Columns.Add("URL");
            }

            // When no join has been chosen yet, it is taken from the first column carrying a table
            // prefix. For columns ["u.A", "gsc.B", "r.C"] the loop stops at "gsc.B", so the join
            // becomes GoogleSearchConsole even though a resource column follows.
            if (explorerRequest.Join == null)
            {
                for (var i = 0; i < explorerRequest.Columns.Count; i++)
                {
                    var column = explorerRequest.Columns[i];

                    if (column.StartsWith("r.", StringComparison.OrdinalIgnoreCase))
                    {
                        explorerRequest.Join = TableJoin.ResourceByUrl;
                        break;
                    }

                    if (column.StartsWith("gsc.", StringComparison.OrdinalIgnoreCase))
                    {
                        explorerRequest.Join = TableJoin.GoogleSearchConsole;
                        break;
                    }
                }
            }

            var settings = new ReportQuerySettings<UrlResource>(websiteAuditCrawl.Id,
                websiteAuditCrawl.Settings, explorerRequest.Type, defaultColumns)
            {
                HintId = explorerRequest.HintId
            };

            // The two display flags are copied from the hint; without a hint they keep the
            // settings defaults.
            if (hint != null)
            {
                settings.ShowExampleLinks = hint.ShowExampleLinks;
                settings.ShowResourceReferences = hint.ShowResourceReferences;
            }

            if (explorerRequest.Rule != null)
            {
                settings.AddRule(explorerRequest.Rule);
            }

            // The reset happens before AddColumnsByName further down. As a result, after the user
            // edits columns, only the requested columns end up in the settings and the reset does
            // not wipe them.
            if (explorerRequest.UpdatedColumns)
            {
                settings.ResetColumns();
                settings.ExplorerUpdatedColumns = true;
            }

            settings.AddPredicates(explorerRequest.Predicates);

            // With no sort, rows are ordered by descending rowid. The default is written back into
            // the request, so Query later sees a non-empty sort list.
            if (!explorerRequest.Sort.HasItems())
            {
                explorerRequest.Sort = new List<Sort>() { new Sort() { Field = "rowid", Operator = SortOperator.Desc } };
            }

            settings.AddSorts(explorerRequest.Sort);
            settings.Join = explorerRequest.Join;
            settings.Distinct = explorerRequest.Distinct;
            settings.AddColumnsByName(explorerRequest.Columns);

            settings.TemplateNumber = explorerRequest.TemplateNumber;

            // The lost-and-found filter applies only when the hint has an index and the client
            // asks for it. It reads a lost-and-found.db file in the crawl's data directory and
            // filters by the hint and URL states sent in the request.
            if (hint?.HintIndex != null && explorerRequest.UseLostAndFoundFilter)
            {
                settings.LostAndFoundDbPath = Path.Combine(websiteAuditCrawl.DataDirectoryPath, "lost-and-found.db");
                settings.LostAndFoundHintState = explorerRequest.LostAndFoundHintState;
                settings.LostAndFoundUrlState = explorerRequest.LostAndFoundUrlState;
                settings.LostAndFoundHintIndex = hint.HintIndex.Value;
            }

            return settings;
        }

        /// <summary>
        /// Walks the rule tree depth-first and adds each non-empty Field in visiting order. A group
        /// with child rules [Title, group [HttpStatus]] adds Title and then HttpStatus. The group
        /// rules themselves usually add nothing because their Field is empty.
        /// </summary>
        private static void GetRuleColumns(QueryFilter.Rule rule, List<string> columns)
        {
            if (rule == null)
            {
                return;
            }

            if (rule.Field.IsNotNullOrEmpty())
            {
                columns.Add(rule.Field);
            }

            if (!rule.Rules.HasItems())
            {
                return;
            }

            foreach (var r in rule.Rules)
            {
                GetRuleColumns(r, columns);
            }
        }

        /// <summary>
        /// Returns only the total number of matching rows as {total}. The page size is set to 1, so
        /// the query fetches as little as possible while the total is still computed.
        /// </summary>
        [HttpPost]
        public IActionResult QueryCount([FromBody] ExplorerRequest explorerRequest)
        {
            // The external-connection check runs before authorization and throws instead of
            // returning a result. An unauthorised caller gets Forbid.
            ThrowExceptionIfExternalConnection();

            if (!IsAuthorised())
            {
                return Forbid();
            }

            int count = 0;

            try
            {
                explorerRequest.PageIndex = 1;
                explorerRequest.PageSize = 1;

                var websiteAuditCrawl =
                    GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

                var queryResults = GetQueryResults(explorerRequest, websiteAuditCrawl);

                // A query that reports an error leaves the count at 0. Any exception is swallowed
                // by the empty catch below, so a failure also returns {total: 0} and is not
                // logged.
                if (queryResults.Error.IsNullOrEmpty())
                {
                    count = queryResults.Total;
                }
            }
            catch
            {
            }

            return Json(new { total = count });
        }

        /// <summary>
        /// Runs the explorer query and returns JSON whose ids field holds the complete HTML table.
        /// It also returns the row count on this page, the overall total and the selected column
        /// property names.
        /// </summary>
        [HttpPost]
        public IActionResult Query([FromBody] ExplorerRequest explorerRequest)
        {
            ThrowExceptionIfExternalConnection();

            if (!IsAuthorised())
            {
                return Forbid();
            }

            // The crawl is looked up before the try block, so a failed lookup is not turned into
            // the empty JSON result from the catch block below.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

            try
            {
                var results = GetQueryResults(explorerRequest, websiteAuditCrawl);

                // An error reported by the query is returned as a one-cell table inside ids, with
                // zero rows and no columns, so the client can show the message in the grid area.
                if (results.Error.IsNotNullOrEmpty())
                {
                    return Json(new
                    {
                        error = results.Error,
                        ids =
                            "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " +
                            results.Error + "</td></tr></table>",
                        rows = 0, total = 0,
                        columns = new string[0]
                    });
                }
                else
                {
                    // Rows that lack URL data are rendered without links, and the header lookup
                    // uses the lost-and-found column set instead of the UrlResource columns.
                    explorerRequest.DisableLinks = results.IsMissingUrlData;

                    var columns = results.IsMissingUrlData ? DataBuilder.Columns<LostAndFoundUrl>(null, ReportUrlScope.All) : DataBuilder.Columns<UrlResource>("u");

                    // A Row Number column is added so the header loop can match the RowNumber
                    // header that the results carry.
                    columns.Add(new Column() { DisplayName = "Row Number", PropertyName = "u.RowNumber", Type = typeof(int) });

                    // The joined table's columns are added under the alias the query uses (r, a or
                    // gsc), so those headers can be matched by display name. The
                    // resource-with-parent join also adds a Parent URL column under the p alias.
                    if (results.IsMissingUrlData == false            &&
                        explorerRequest.Join.HasValue                  &&
                        explorerRequest.Join.HasValue)
                    {
                        switch (explorerRequest.Join)
                        {
                            // resources
                            case TableJoin.ResourceByUrl:
                            case TableJoin.ResourceByParent:
                            case TableJoin.ResourceByUrlWithParent:
                                var rColumns = DataBuilder.Columns<Resource>("r");
                                columns.AddRange(rColumns);

                                if (explorerRequest.Join == TableJoin.ResourceByUrlWithParent)
                                {
                                    columns.Add(new Column() { DisplayName = "Parent URL", PropertyName = "p.Url" });
                                }

                                break;
                            // wappalyzer
                            case TableJoin.WappalyzerApplication:
                                var appColumns = DataBuilder.Columns<UrlWappalyzerApplication>("a");
                                columns.AddRange(appColumns);
                                break;
                            // google search console
                            case TableJoin.GoogleSearchConsole:
                                var gColumns = DataBuilder.Columns<GoogleSearchConsoleData>("gsc");
                                columns.AddRange(gColumns);
                                break;
                        }
                    }

                    var sb = new System.Text.StringBuilder();

                    sb.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

                    var colCount = 0;

                    // The AMP note on the URL header applies only when the hint is in the AMP
                    // section and some result column contains AmpUrl.
                    var isAmp = results.Hint != null &&
                                string.Equals(results.Hint.Section, "AMP", StringComparison.OrdinalIgnoreCase);

                    // In the URL Inspection section the inspection link becomes a badge next to
                    // the URL. Its column is then left out here, and BuildTableRows leaves the
                    // matching cell out as well.
                    var isInspection = results.Hint != null &&
                                       string.Equals(results.Hint.Section, "URL Inspection",
                                           StringComparison.OrdinalIgnoreCase);

                    if (isAmp)
                    {
                        isAmp = results.Columns.Any(c => c.IndexOf("AmpUrl", StringComparison.OrdinalIgnoreCase) > -1);
                    }
                    
                    // Sitemap hashes are turned into URLs only when a SitemapUrlHash column is
                    // present, which saves the sitemap query otherwise. If two sitemaps share a
                    // hash, the first one listed is kept.
                    var hasSitemaps = results.Columns.Any(c =>
                        c.IndexOf("SitemapUrlHash", StringComparison.OrdinalIgnoreCase) > -1);

                    var xmlSitemaps = new Dictionary<long, string>();

                    if (hasSitemaps)
                    {
                        var sitemapUrls = this.ProcessDatabaseSession.Query(new FetchXmlSitemapUrlsQuery());

                        foreach (var sitemap in sitemapUrls)
                        {
                            if (xmlSitemaps.ContainsKey(sitemap.SitemapUrlHash) == false)
                            {
                                xmlSitemaps.Add(sitemap.SitemapUrlHash, sitemap.SitemapUrl);
                            }
                        }
                    }

                    // The last header gets a last-column class. It is compared by display name, so
                    // a skipped last header means no header gets that class.
                    var lastHeader = results.Headers.LastOrDefault();

                    sb.Append("<th class=\"collapsing\">Row</th>");

                    // When any sort field refers to the laf. table, header sort lookups put that
                    // prefix in front of the property name. A sort on "laf.u.Url" then marks the
                    // u.Url header as sorted.
                    var hasLostAndFound = explorerRequest.Sort.Any(s => s.Field.IndexOf("laf.", StringComparison.OrdinalIgnoreCase) > -1);

                    // Hints whose id contains "redirect" show the First Parent URL header as
                    // Parent URL.
                    var isRedirectExplorer = explorerRequest.HintId.IsNotNullOrEmpty() &&
                                             explorerRequest.HintId.IndexOf("redirect", StringComparison.OrdinalIgnoreCase) > -1;
                    
                    foreach (var header in results.Headers)
                    {
                        // Headers are matched to columns by display name, case-insensitively. An
                        // unmatched header is skipped unless it is URL, for which a plain Url
                        // column is made up. Skipped headers do not count toward colCount.
                        var column = columns.FirstOrDefault(c => string.Equals(c.DisplayName, header, StringComparison.OrdinalIgnoreCase));

                        if (column == null)
                        {
                            if (string.Equals(header, "URL", StringComparison.OrdinalIgnoreCase))
                            {
                                column = new Column() { DisplayName = "URL", PropertyName = "Url", Type = typeof(string) };
                            }
                            else
                            {
                                continue;
                            }
                        }

                        // This skip, and the template-name skip below, are repeated in
                        // BuildTableRows, which leaves out the same keys. Header and body cells
                        // line up only while both places apply the same rules.
                        if (isInspection && column.PropertyName.EndsWith("UrlInspectLink", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Template name columns are hidden for crawls whose template score is
                        // zero.
                        if (websiteAuditCrawl.HintStatistics.TemplateScore == 0 &&
                            (column.PropertyName.EndsWith("TemplateName", StringComparison.OrdinalIgnoreCase) ||
                             column.PropertyName.EndsWith("CmsTemplateName", StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        // The property name is used as a CSS class with dots turned into
                        // underscores, so "u.Url" becomes "u_Url".
                        var prop = column.PropertyName.Replace(".", "_");

                        var isLast = string.Equals(lastHeader, column.DisplayName, StringComparison.OrdinalIgnoreCase);

                        // Header classes are chosen in priority order. The main URL column comes
                        // first with a fixed width, then a last column that holds a URL, then any
                        // last column, then other URL columns, then plain columns. Only plain
                        // columns can get the URL Rank help popup.
                        if (string.Equals(column.PropertyName, "u.Url", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append($"<th class=\"first-column url url-column {prop}\" width=\"500\">");
                        }
                        else if (isLast && column.PropertyName.EndsWith("Url", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append($"<th class=\"url url-column {prop} last-column\">");
                        }
                        else if (isLast)
                        {
                            sb.Append($"<th class=\"{prop} last-column\">");
                        }
                        else if (column.PropertyName.EndsWith("Url", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append($"<th class=\"url url-column {prop}\">");
                        }
                        else
                        {
                            sb.Append($"<th class=\"{prop}\"");

                            if (column.DisplayName.Contains("URL Rank"))
                            {
                                sb.Append(" data-html=\"" + column.DisplayName + " - <a onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
                            }
                            
                            sb.Append('>');
                        }

                        // The header starts unsorted: a grey icon, and a click sorts descending.
                        colCount++;
                        var desc = "<i class=\"grey sort icon\"></i>";
                        var defaultDirection = "Desc";
                        SortOperator? currentDirection = null;
                        var topActive = string.Empty;
                        var bottomActive = string.Empty;

                        if (explorerRequest.Sort.HasItems())
                        {
                            var sortColumn = column.PropertyName;

                            if (hasLostAndFound)
                            {
                                sortColumn = "laf." + sortColumn;
                            }
                            
                            var sort = explorerRequest.Sort.FirstOrDefault(s =>
                                s.Field.Equals(sortColumn, StringComparison.OrdinalIgnoreCase));

                            // A column sorted ascending gets a black ascending icon, its Sort
                            // Ascending item is marked selected, and a click switches to
                            // descending. A column sorted descending gets the opposite, and a
                            // click switches to ascending.
                            if (sort != null)
                            {
                                currentDirection = sort.Operator;

                                if (currentDirection == SortOperator.Asc)
                                {
                                    topActive = "selected";
                                    desc = "<i class=\"black sort ascending icon\"></i>";
                                    defaultDirection = "Desc";
                                }
                                else
                                {
                                    bottomActive = "selected";
                                    desc = "<i class=\"black sort descending icon\"></i>";
                                    defaultDirection = "Asc";
                                }
                            }
                        }

                        // The visible header text can differ from the column name. An exact URL
                        // header in AMP mode gains a suffix, URL Rank headers shrink to UR, and
                        // redirect hints rename First Parent URL. The title attribute still holds
                        // the full display name.
                        var dh = header;

                        if (isAmp && string.Equals(dh, "URL", StringComparison.Ordinal))
                        {
                            dh = dh + " (References AMP Page URL)";
                        }
                        else if (header.Contains("URL Rank"))
                        {
                            dh = "UR";
                        }
                        else if ((isRedirectExplorer) && string.Equals(column.DisplayName, "First Parent URL", StringComparison.OrdinalIgnoreCase))
                        {
                            dh = "Parent URL";
                        }

                        // The main header link carries the direction to use on click and the
                        // property name the client sorts by.
                        sb.Append(
                            $"<a class=\"sort\" data-direction=\"{defaultDirection}\" data-field=\"{column.PropertyName}\" title=\"{column.DisplayName}\">{dh} {desc}</a>");

                        sb.Append("<div class=\"ui dropdown right icon item sort\">");
                        sb.Append("<i class=\"ellipsis vertical icon\"></i>");
                        sb.Append("<div class=\"menu\">");

                        // The dropdown icons depend on the column type: alphabet icons for
                        // strings, content icons for booleans, and numeric icons for everything
                        // else.
                        if (column.Type == typeof(string))
                        {
                            sb.Append(
                                $"<a class=\"item sort {topActive}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                            sb.Append(
                                $"<a class=\"item sort {bottomActive}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                        }
                        else if (column.Type == typeof(bool))
                        {
                            sb.Append(
                                $"<a class=\"item sort {topActive}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                            sb.Append(
                                $"<a class=\"item sort {bottomActive}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                        }
                        else
                        {
                            sb.Append(
                                $"<a class=\"item sort {topActive}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                            sb.Append(
                                $"<a class=\"item sort {bottomActive}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                        }

                        // Clear Sort is offered only for a column that is currently sorted. It
                        // sends an empty direction.
                        if (currentDirection.HasValue)
                        {
                            sb.Append(
                                $"<a class=\"item sort\" data-direction=\"\" data-field=\"{column.PropertyName}\"><i class=\"remove icon\"></i> Clear Sort</a>");
                        }

                        // Only the main URL column, matched case-sensitively, gets the Freeze URL
                        // Column item.
                        if (string.Equals(column.PropertyName, "u.Url", StringComparison.Ordinal))
                        {
                            sb.Append(
                                "<a class=\"item freeze\"><i class=\"freeze snowflake icon\"></i> <span>Freeze URL Column</span></a>");
                        }

                        sb.Append("</div>");
                        sb.Append("</th>");
                    }

                    sb.Append("</tr></thead><tbody>");

                    // With no rows, one placeholder row spans colCount columns, which counts only
                    // the headers actually rendered.
                    if (results.Items.HasItems())
                    {
                        BuildTableRows(results.Hint, results, sb, explorerRequest, websiteAuditCrawl, xmlSitemaps);
                    }
                    else
                    {
                        sb.Append("<tr>");
                        sb.Append($"<td colspan=\"{colCount}\">");
                        sb.Append("<div>No URLs found.<div>");
                        sb.Append("</td>");
                        sb.Append("</tr>");
                    }

                    sb.Append("</tbody></table>");

                    var html = sb.ToString();

                    // rows counts the items on this page, and total is the full count reported by
                    // the query. columns lists the settings' property names, not the rendered
                    // headers.
                    return Json(new
                    {
                        ids = html,
                        rows = results.Items?.Count() ?? 0,
                        total = results.Total,
                        columns = results.Settings.Columns.Select(c => c.PropertyName)
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Any rendering failure is logged with the crawl id, and the client gets an empty
                // table string with zero counts.
                this.Logger.Error(ex, "Error whilst building URL explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);
                return Json(new {ids = string.Empty, rows = 0, total = 0, columns = new string[] { } });
            }
        }

        /// <summary>
        /// Writes one tr per result row. Each row must be a string-keyed dictionary. Cells follow
        /// the dictionary's key order, with some keys skipped, and each value's format is chosen
        /// from its key name and content. A failing cell is left out and the rest of the row
        /// continues. A row missing RowNumber or Url fails in the outer catch.
        /// </summary>
        private static void BuildTableRows(Hint hint, ReportQueryResults results, System.Text.StringBuilder table,
            ExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl, Dictionary<long, string> xmlSitemaps)
        {
            // ContentType, UrlType and HttpStatus values are rendered only when a selected result
            // column contains that name; otherwise those keys are dropped from the row.
            var hasStatus = results.Columns.Any(c => c.IndexOf("HttpStatus", StringComparison.OrdinalIgnoreCase) > -1);
            var hasType = results.Columns.Any(c => c.IndexOf("UrlType", StringComparison.OrdinalIgnoreCase) > -1);
            var hasContentType =
                results.Columns.Any(c => c.IndexOf("ContentType", StringComparison.OrdinalIgnoreCase) > -1);

            // A SchemaEntities or GoogleSearchFeatures column turns on the structured-data badge
            // and the AddSearchFeaturesCells links.
            var hasSchemaEntities =
                results.Columns.Any(c => c.IndexOf("SchemaEntities", StringComparison.OrdinalIgnoreCase) > -1 ||
                                         c.IndexOf("GoogleSearchFeatures", StringComparison.OrdinalIgnoreCase) > -1);

            var isSpelling =
                hint != null && string.Equals(hint.Id, "SpellingErrors", StringComparison.OrdinalIgnoreCase);

            var isInspection = results.Hint != null &&
                               string.Equals(results.Hint.Section, "URL Inspection", StringComparison.OrdinalIgnoreCase);

            // The response-versus-render badge needs both a hint in the Rendered section and the
            // crawl setting that captured both versions.
            var isRenderedHint = results.Hint != null && string.Equals(results.Hint.Section, "Rendered", StringComparison.OrdinalIgnoreCase) && websiteAuditCrawl.Settings.DoResponseVsRender;

            // Mobile crawls are passed to the LCP, TTI and FCP status checks.
            var isMobile = websiteAuditCrawl.Settings.IsMobile;

            foreach (var result in results.Items)
            {
                try
                {

                    // Rows that are not dictionaries are skipped with no output at all.
                    var dict = result as IDictionary<string, object>;

                    if (dict == null)
                    {
                        continue;
                    }

                    var row = dict["RowNumber"].ToString();
                    
                    // Quotes and angle brackets are escaped, so the URL can be placed inside
                    // attributes and as text. urlEnc is the URL-encoded form used in the validator
                    // query strings.
                    var url = dict["Url"].ToString().Replace("\"", "&#34;").Replace("<", "&lt;").Replace(">", "&gt;");

                    var urlEnc = HttpUtility.UrlEncode(url);

                    // The parsed URI is used for the hash fallback and for the scheme check in the
                    // Protocol cell.
                    var uri = UriHelper.TryCreate(url);

                    var urlHash = dict["UrlHash"];

                    // fetch the URL hash rather than generating it from ancient code 
                    if (urlHash == null || !long.TryParse(urlHash.ToString(), CultureInfo.InvariantCulture, out long hash))
                    {
                        hash = UriHelper.UriHash(uri);
                    }

                    string inspectionUrl = null;

                    if (dict.TryGetValue("UrlInspectLink", out var link))
                    {
                        inspectionUrl = link.ToString();
                    }

                    int id;

                    // The row id comes from the Id key if present and otherwise from the row
                    // number. It is used in data-id and in the structured-data and
                    // incoming-references links.
                    if (dict.TryGetValue("Id", out var idObj))
                    {
                        id = Convert.ToInt32(idObj, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        id = Convert.ToInt32(row, CultureInfo.InvariantCulture);
                    }

                    int.TryParse((string) dict["HttpStatus"], out var status);

                    // data-uri-hash holds the raw UrlHash value from the row, not the parsed or
                    // recomputed hash.
                    table.Append($"<tr data-id=\"{id.ToString()}\" data-uri-hash=\"{urlHash}\"");

                    if (hint != null)
                    {
                        table.Append($" data-hint=\"{hint.Id}\"");
                    }
                    
                    table.Append('>');

                    // Cells are written in the dictionary's key order, so the query's column order
                    // decides the table layout.
                    foreach (var t in dict.Keys)
                    {
                        try
                        {
                            // Id and UrlHash are kept only as row attributes and never become
                            // cells.
                            if (string.Equals(t, "Id", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(t, "UrlHash", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            
                            if (hasContentType == false && string.Equals(t, "ContentType", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            if (hasType == false && string.Equals(t, "UrlType", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            if (hasStatus == false && string.Equals(t, "HttpStatus", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            if (isInspection && string.Equals(t, "UrlInspectLink", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            
                            if (websiteAuditCrawl.HintStatistics.TemplateScore == 0 &&
                                (string.Equals(t, "TemplateName", StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(t, "CmsTemplateName", StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }

                            // A null value throws on GetType. The cell-level catch swallows that,
                            // and the cell is left out of the row.
                            var val = dict[t];

                            var tOriginal = val.GetType();

                            // rawValue is kept unencoded so length checks and truncation work on
                            // the real text. value is the HTML-encoded form that is used for
                            // output.
                            var rawValue = val.ToString();

                            var value = EncodeCellText(rawValue);

                            if (string.Equals(t, "RowNumber", StringComparison.OrdinalIgnoreCase))
                            {
                                table
                                    .Append($"<td class=\"collapsing\">{row}</td>");
                                continue;
                            }

                            // The URL cell shows at most the first 100 characters, with the full
                            // URL in the title. A 150-character URL shows 100 characters and the
                            // whole URL on hover.
                            if (string.Equals(t, "Url", StringComparison.OrdinalIgnoreCase))
                            {
                                table.Append("<td ng-non-bindable class=\"first-column url url-column\" width=\"500\">");
                                table.Append("<div class=\"contain \">");

                                // Rows without URL data get a plain span, with no context menu and
                                // no badges.
                                if (explorerRequest.DisableLinks == true)
                                {
                                    table.Append($"<span ng-non-bindable title=\"{url}\" >");

                                    if (url.Length < 100)
                                    {
                                        table.Append(url);
                                    }
                                    else
                                    {
                                        table.Append(url.Substring(0, 100));
                                    }

                                    table.Append("</span>");
                                }
                                else
                                {
                                    // After the context menu, one badge at most is chosen in
                                    // priority order: spelling errors, the hint's own card
                                    // directive, rendered differences, and view-source details.
                                    // After those come crawl path, malformed links, URL
                                    // inspection, performance data and structured data.
                                    table.Append(
                                        "<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");

                                    if (isSpelling)
                                    {
                                        table.Append("<a class=\"custom-url-card\" data-directive=\"spelling-errors\"><span class=\"ui red horizontal icon label\"><i class=\"fas fa-check icon\"></i> Errors</span></a>");
                                    }
                                    else if (hint != null && hint.UrlCardDirective.IsNotNullOrEmpty())
                                    {
                                        table.Append($"<a class=\"custom-url-card\" data-directive=\"{hint.UrlCardDirective}\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                    }
                                    else if (hint != null && isRenderedHint)
                                    {
                                        table.Append("<a class=\"custom-url-card\" data-directive=\"response-render\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> View Differences</span></a>");
                                    }
                                    else if (hint != null && hint.ViewSourceRegex.IsNotNullOrEmpty())
                                    {
                                        table.Append("<a class=\"custom-url-card\" data-directive=\"hint-viewsource\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Hint Details</span></a>");
                                    }
                                    else
                                    {
                                        // Hints whose id starts with FoundVia or contains Isolated
                                        // get a badge that opens the crawl path tab.
                                        if (hint != null && (hint.Id.StartsWith("FoundVia", StringComparison.OrdinalIgnoreCase) || hint.Id.IndexOf("Isolated", StringComparison.OrdinalIgnoreCase) > -1))
                                        {
                                            table.Append("<a class=\"open-url-card\" data-tab=\"url-click-path\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Crawl Path</span></a>");
                                        }
                                        else if (hint != null && string.Equals(hint.Id, "HasAnchorWithMalformedHref", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The malformed-link badge appears only when the row's
                                            // count parses as an integer. It links to the link
                                            // explorer filtered by this URL's hash and passes that
                                            // count as total.
                                            var malformedVal = (string)dict["AnchorsWithMalformedHref"];

                                            if (string.IsNullOrEmpty(malformedVal) == false &&
                                                int.TryParse(malformedVal, CultureInfo.InvariantCulture, out var malformed))
                                            {
                                                table.Append($"<a class=\"navigate-to\" data-url=\"/reports/link-explorer/?malformed=true&parentUrlHash={hash}&total={malformed.ToString()}\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Malformed Links</span></a>");
                                            }
                                            else
                                            {
                                                table.Append($"");
                                            }
                                        }
                                        else if (hint != null &&  isInspection && string.IsNullOrEmpty(inspectionUrl) == false)
                                        {
                                            table.Append(
                                                $"<a class=\"external-url\" data-url=\"{inspectionUrl}\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Open URL Inspection</span></a>");
                                        }
                                        else if (hint != null && string.Equals(hint.Section, "Performance", StringComparison.OrdinalIgnoreCase) && hint.Type != HintType.ChildHint)
                                        {
                                            if (websiteAuditCrawl.Settings.DoFrontend)
                                            {
                                                table.Append(
                                                    $"<a class=\"performance-data\"><span class=\"ui orange horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Performance Data</span></a>");

                                            }
                                        }
                                        else if (hasSchemaEntities)
                                        {
                                            table.Append("<a class=\"structured-data-view\"><span class=\"ui blue horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Structured Data</span></a>");
                                        }
                                    }

                                    table.Append(@"<span ng-non-bindable class=""row-url"" title=""" + url + @""">");

                                    if (url.Length < 100)
                                    {
                                        table.Append(url);
                                    }
                                    else
                                    {
                                        table.Append(url.Substring(0, 100));
                                    }

                                    table.Append("</span>");
                                }

                                table.Append("</div>");
                                table.Append("</td>");
                                continue;
                            }

                            if (explorerRequest.DisableLinks != true && !value.IsNullOrWhiteSpace() &&
                                !string.Equals(value, "Not Set", StringComparison.OrdinalIgnoreCase) && 
                                (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                                 value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                            {
                                table.Append($@"<td ng-non-bindable class=""url-column"" data-url='{value}'><div class=""contain""><span title=""{value}"" class=""truncated-url"">");

                                if (value.Length < 100)
                                {
                                    table.Append(value);
                                }
                                else
                                {
                                    table.Append(value.Substring(0, 100));
                                }

                                table.Append("</span></div></td>");
                            }
                            else if (hasSchemaEntities && AddSearchFeaturesCells(table, id, t, value))
                            {

                            }
                            else if (t.EndsWith("RenderStatus", StringComparison.OrdinalIgnoreCase) || t.EndsWith("RenderedStatus", StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
                                {
                                    value = "No Change";
                                }

                                table.Append($"<td class=\"{value.ToLower().Replace(" ", "-")}\">{value}</td>");
                            }
                            else if (string.Equals(t, "Text", StringComparison.OrdinalIgnoreCase) &&
                                     rawValue.Length > 85)
                            {
                                var partialText = rawValue.Substring(0, 85);
                                var span = "<span class=\"ui flowing\">" + EncodeCellText(partialText) + "...</span>";
                                table.Append($"<td>{span}</td>");
                            }
                            else if (rawValue.Length > 85)
                            {
                                var partialText = rawValue.Substring(0, 85);
                                var span = $"<span class=\"ui flowing\" data-content=\"{EncodeCellText(rawValue)}\"><i class=\"unhide icon\"></i>{EncodeCellText(partialText)}...</span>";
                                table.Append($"<td>{span}</td>");
                            }
                            else if (value == "--" && (string.Equals(t, "PerformanceScore", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(t, "LargestContentfulPaint", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(t, "CumulativeLayoutShift", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(t, "TimeToInteractive", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(t, "FirstContentfulPaint", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(t, "TotalBlockingTime", StringComparison.OrdinalIgnoreCase)))
                            {
                                table.Append($"<td class=\"comment\">--<span>URL was not part of the Web Vitals sample set</span></td>");
                            }
                            else if (string.Equals(t, "ETag", StringComparison.OrdinalIgnoreCase))
                            {
                                table.Append($"<td>{value}</td>");
                            }
                            else if (string.Equals(t, "Title", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(t, "MetaDescription", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(t, "BreadcrumbEnd", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(t, "Breadcrumb", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(t, "Header1", StringComparison.OrdinalIgnoreCase))
                            {
                                table.Append($"<td>{value}</td>");
                            }
                            else if (string.Equals(t, "SitemapUrlHash", StringComparison.OrdinalIgnoreCase))
                            {
                                // need to grab the URL from the list of XML sitemaps, if we have any.
                                if (!string.IsNullOrEmpty(value) &&
                                    !string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) &&
                                    long.TryParse(value, CultureInfo.InvariantCulture, out var sitemapHash))
                                {
                                    if (xmlSitemaps.TryGetValue(sitemapHash, out var sitemapUrl))
                                    {
                                        var encSitemapUrl = sitemapUrl.ToString().Replace("\"", "&#34;")
                                            .Replace("<", "&lt;").Replace(">", "&gt;");
                                        table.Append($"<td>{HttpUtility.HtmlEncode(encSitemapUrl)}</td>");
                                    }
                                    else
                                    {
                                        table.Append($"<td>--</td>");
                                    }
                                }
                                else
                                {
                                    table.Append($"<td>--</td>");
                                }
                            }
                            else if (string.Equals(t, "Protocol", StringComparison.OrdinalIgnoreCase))
                            {
                                table.Append("<td>");

                                if (uri.Scheme.EndsWith("s", StringComparison.OrdinalIgnoreCase))
                                {
                                    table.Append("<i class=\"green lock icon\" title=\"Secure - HTTPS\"></i>");
                                }
                                else
                                {
                                    table.Append("<i class=\"red unlock alternate icon\" title=\"Not Secure - HTTP\"></i>");
                                }

                                table.Append($"{value}</td>");
                            }
                            else if (t.Contains("InternalFollowedInlinkUrlPercentile"))
                            {
                                int perc;

                                if (int.TryParse(value, CultureInfo.InvariantCulture, out perc))
                                {
                                    table.Append($"<td>{perc.ToString(CultureInfo.InvariantCulture)}</td>");
                                }
                                else
                                {
                                    table.Append($"<td>{value}</td>");
                                }
                            }
                            else if (t.IndexOf("percent", StringComparison.OrdinalIgnoreCase) > -1 ||
                                     t.IndexOf("rate", StringComparison.OrdinalIgnoreCase) > -1)
                            {
                                if (string.Equals(value, "Not Set", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(value, "None", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(value, "Not Found", StringComparison.OrdinalIgnoreCase))
                                {
                                    table.Append($"<td >{value}</td>");
                                }
                                else
                                {
                                    table.Append($"<td >{value}%</td>");
                                }
                            }
                            else
                            {
                                // The View and Validate actions below need a real value and
                                // enabled links. Values that are empty, Not Set or "0" go straight
                                // to the formatting further down.
                                if (!value.IsNullOrWhiteSpace() && !string.Equals(value, "Not Set", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (explorerRequest.DisableLinks != true)
                                    {
                                        // Incoming resource references get a View action only when
                                        // resource analysis ran. Otherwise the value falls through
                                        // to plain formatting.
                                        if (string.Equals(t, "IncomingResourceReferences",
                                                StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (websiteAuditCrawl.Settings.DoResourceAnalysis)
                                            {
                                                table.Append(
                                                    $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <a class=\"right floated open-url-details-card\" data-tab=\"url-incoming-references\" data-id=\"{id}\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                                continue;
                                            }
                                        }

                                        if (string.Equals(t, "AccessibilityViolations", StringComparison.OrdinalIgnoreCase))
                                        {
                                            table.Append(
                                                $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <a class=\"right floated custom-url-card\" data-directive=\"accessibility\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                            continue;
                                        }

                                        if (string.Equals(t, "ImageCount", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (websiteAuditCrawl.Settings.DoResourceAnalysis)
                                            {
                                                table.Append(
                                                    $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <a class=\"right floated custom-url-card\" data-directive=\"images\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                                continue;
                                            }
                                        }
                                        else if (string.Equals(t, "InternalInlinkUrlCount",
                                                     StringComparison.OrdinalIgnoreCase))
                                        {
                                            table.Append(
                                                $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <span class=\"right floated\">");
                                            table.Append("</span></span></td>");
                                            continue;
                                        }
                                        else if (string.Equals(t, "ImagesWithoutAltText",
                                                     StringComparison.OrdinalIgnoreCase))
                                        {
                                            table.Append(
                                                $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <a class=\"right floated custom-url-card\" data-directive=\"imageswithoutalttext\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                            continue;
                                        }
                                        else if (string.Equals(t, "AmpErrors",
                                                     StringComparison.OrdinalIgnoreCase))
                                        {
                                            // AMP errors get a View action only for a positive
                                            // count. An unparsable value counts as 0 and falls
                                            // through.
                                            int.TryParse(value, CultureInfo.InvariantCulture, out var ampErrorValue);

                                            if (ampErrorValue > 0)
                                            {
                                                table.Append(
                                                    $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <a class=\"right floated custom-url-card\" data-directive=\"ampvalidation\"><span class=\"ui basic horizontal label\">View</span></a></span></td>");
                                                continue;
                                            }
                                        }
                                        else if (t.Equals("ValidHtml", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The validate buttons pass this row's URL-encoded
                                            // address to an external validator through data-url.
                                            table.Append(
                                                $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <a class=\"right floated\" class=\"external-url\" data-url=\"https://validator.w3.org/nu/?doc={urlEnc}\"><span class=\"ui basic horizontal label\"><i class=\"fab fa-html5\"></i> Validate</span></a></span></td>");
                                            continue;
                                        }
                                        else if (t.Equals("CssValid", StringComparison.OrdinalIgnoreCase))
                                        {
                                            table.Append(
                                                $"<td><span class=\"clear\"><span class=\"left floated\">{value}</span> <a class=\"right floated\" class=\"external-url\" data-url=\"https://jigsaw.w3.org/css-validator/validator?uri={urlEnc}\"><span class=\"ui basic horizontal label\"><i class=\"fab fa-css3-alt\"></i> Validate</span></a></span></td>");
                                            continue;
                                        }
                                        else if (string.Equals(t, "UrlInspectLink",
                                                     StringComparison.OrdinalIgnoreCase) && !isInspection)
                                        {
                                            if (string.IsNullOrEmpty(inspectionUrl) == false)
                                            {
                                                table.Append(
                                                    $"<td><a class=\"external-url\" data-url=\"{inspectionUrl}\"><span class=\"ui basic horizontal label\">Open URL Inspection</span></a></td>");
                                                continue;
                                            }
                                        }
                                    }
                                }

                                // Web vitals values are parsed as invariant doubles, and the
                                // status helper's result becomes the cell's CSS class. A
                                // non-numeric value throws, and the cell-level catch leaves the
                                // cell out.
                                if (!string.Equals(value, "Not Set", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(value, "Not Found", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(value, "--", StringComparison.OrdinalIgnoreCase))
                                {
                                    switch (t)
                                    {
                                        case "PerformanceScore":
                                            var perfStatus =
                                                FetchHtmlTemplatesPerformanceQuery.PerformanceScoreMetricStatus(
                                                    Convert.ToDouble(value, CultureInfo.InvariantCulture));
                                            table.Append($"<td class=\"{perfStatus}\">{value}</td>");
                                            continue;
                                        case "LargestContentfulPaint":
                                            var lcpStatus =
                                                FetchHtmlTemplatesPerformanceQuery.LcpMetricStatus(
                                                    Convert.ToDouble(value, CultureInfo.InvariantCulture), isMobile);
                                            table.Append($"<td class=\"{lcpStatus}\">{value}</td>");
                                            continue;
                                        case "CumulativeLayoutShift":
                                            var clsStatus =
                                                FetchHtmlTemplatesPerformanceQuery.ClsMetricStatus(
                                                    Convert.ToDouble(value, CultureInfo.InvariantCulture));
                                            table.Append($"<td class=\"{clsStatus}\">{value}</td>");
                                            continue;
                                        case "TimeToInteractive":
                                            var ttiStatus =
                                                FetchHtmlTemplatesPerformanceQuery.TtiMetricStatus(
                                                    Convert.ToDouble(value, CultureInfo.InvariantCulture), isMobile);
                                            table.Append($"<td class=\"{ttiStatus}\">{value}</td>");
                                            continue;
                                        case "FirstContentfulPaint":
                                            var fcpStatus =
                                                FetchHtmlTemplatesPerformanceQuery.FcpMetricStatus(
                                                    Convert.ToDouble(value, CultureInfo.InvariantCulture), isMobile);
                                            table.Append($"<td class=\"{fcpStatus}\">{value}</td>");
                                            continue;
                                        case "TotalBlockingTime":
                                            var tbtStatus =
                                                FetchHtmlTemplatesPerformanceQuery.TtfbMetricStatus(
                                                    Convert.ToDouble(value, CultureInfo.InvariantCulture));
                                            table.Append($"<td class=\"{tbtStatus}\">{value}</td>");
                                            continue;
                                    }
                                }

                                // Not Set values in the listed traffic and search metric columns
                                // are shown as Not Found. Every other column shows Not Set.
                                if (string.Equals(value, "Not Set", StringComparison.OrdinalIgnoreCase))
                                {
                                    switch (t)
                                    {
                                        case "MobileClicks":
                                        case "TabletClicks":
                                        case "EntranceRate":
                                        case "TotalRevenue":
                                        case "MobileCtr":
                                        case "TabletCtr":
                                        case "Pageviews":
                                        case "MobileImpressions":
                                        case "TabletImpressions":
                                        case "MobilePosition":
                                        case "TabletPosition":
                                        case "EngagementRate":
                                        case "DesktopClicks":
                                        case "AvgTimeOnPage":
                                        case "DesktopCtr":
                                        case "AverageCtr":
                                        case "BounceRate":
                                        case "DesktopImpressions":
                                        case "GoalCompletionsAll":
                                        case "DesktopPosition":
                                        case "AveragePosition":
                                        case "UniquePageviews":
                                        case "ScreenPageViews":
                                        case "EngagedSessions":
                                        case "SessionsPerUser":
                                        case "TotalClicks":
                                        case "ActiveUsers":
                                        case "Conversions":
                                        case "TotalImpressions":
                                        case "Sessions":
                                        case "NewUsers":
                                        case "PageviewsPerSession":
                                        case "GoalConversionRateAll":
                                        case "AverageRevenuePerUser":
                                        case "Users":
                                        case "AverageSessionDuration":
                                        case "ScreenPageViewsPerUser":
                                        case "ScreenPageViewsPerSession":
                                            table.Append("<td>Not Found</td>");
                                            break;
                                        default:
                                            table.Append("<td>Not Set</td>");
                                            break;
                                    }
                                }
                                else if (string.Equals(t, "Ctr", StringComparison.OrdinalIgnoreCase))
                                {
                                    decimal.TryParse(value, CultureInfo.InvariantCulture, out decimal ctr);
                                    var rounded = Math.Round((ctr * 100), 2, MidpointRounding.AwayFromZero);
                                    table.Append($"<td>{rounded.ToString(CultureInfo.InvariantCulture)}%</td>");
                                }
                                else if (string.Equals(t, "AvgTimeOnPage", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(t, "AverageSessionDuration", StringComparison.OrdinalIgnoreCase))
                                {
                                    var dbl = 0.000;


                                    if (double.TryParse(value, CultureInfo.InvariantCulture, out dbl))
                                    {
                                        var seconds = (int)Math.Floor(dbl);


                                        var ts = new TimeSpan(0, 0, seconds);
                                        var str = ts.ToString("g", CultureInfo.InvariantCulture);

                                        table.Append($"<td>{str}</td>");
                                    }
                                    else
                                    {
                                        table.Append($"<td>{value}</td>");
                                    }
                                }
                                else if (t.EndsWith("Size", StringComparison.OrdinalIgnoreCase) || t.EndsWith("Bytes", StringComparison.OrdinalIgnoreCase))
                                {
                                    decimal.TryParse(value, CultureInfo.InvariantCulture, out decimal size);
                                    var rounded = Math.Round(size, 0, MidpointRounding.AwayFromZero);
                                    table.Append($"<td>{((int)rounded).ToString(CultureInfo.InvariantCulture)}</td>");
                                }
                                else if (string.Equals(t, "Position", StringComparison.OrdinalIgnoreCase) ||
                                         tOriginal == typeof(decimal))
                                {
                                    decimal.TryParse(value, CultureInfo.InvariantCulture, out decimal pos);
                                    var rounded = Math.Round(pos, 2, MidpointRounding.AwayFromZero);
                                    table.Append($"<td>{rounded.ToString(CultureInfo.InvariantCulture)}</td>");
                                }
                                else
                                {
                                    table.Append($"<td>{value}</td>");
                                }
                            }
                        }
                        catch (System.Exception)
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
        /// HTML-encodes the text and then breaks up double braces, which the client-side template
        /// engine would read as bindings. "{{x}}" becomes "&amp;lbrace;{x}&amp;rbrace;". The same
        /// method encodes every generic cell value, both the truncated and the full text.
        /// </summary>
        private static string EncodeCellText(string text)
        {
            return HttpUtility.HtmlEncode(text).Replace("{{", "&lbrace;{").Replace("}}", "}&rbrace;");
        }

        /// <summary>
        /// Returns a hard-coded filter menu as HTML wrapped in a JSON string. The href values are
        /// report names for the client to read, not page addresses.
        /// </summary>
        [HttpPost]
        public IActionResult GetFilterMenu()
        {
            var html = new System.Text.StringBuilder();

            html.Append(
                "<div class='ui menu top attached data-filter' ng-show='showFilterDropdowns'>");

            html.Append(
                "<div class='ui dropdown item'>Internal <i class='dropdown icon'></i>");
            html.Append(
                "<div class='menu'><a class='item' href='InternalUrls'>All</a><a class='item' href='InternalHtmlUrls'>HTML</a><a class='item' href='InternalNonHtmlUrls'>Downloads</a><a class='item' href='InternalBrokenUrls'>Broken</a><a class='item' href='InternalRedirectedUrls'>Redirects</a></div>");
            html.Append("</div>");

            html.Append(
                "<div class='ui dropdown item'>External <i class='dropdown icon'></i>");
            html.Append(
                "<div class='menu'><a class='item' href='ExternalUrls'>All</a><a class='item' href='ExternalHtmlUrls'>HTML</a><a class='item' href='ExternalNonHtmlUrls'>Downloads</a><a class='item' href='ExternalBrokenUrls'>Broken</a><a class='item' href='ExternalRedirectedUrls'>Redirects</a></div>");
            html.Append("</div>");

            html.Append(
                "<div class='ui dropdown item'>Page Resources <i class='dropdown icon'></i>");
            html.Append("<div class='menu'>");
            html.Append("<a class='item' href='ExternalUrls'>All</a>");
            html.Append(
                "<div class='item'>Images <i class='dropdown icon'></i><div class='menu'><a class='item' href='ExternalBrokenUrls'>Broken</a><a class='item' href='ExternalBrokenUrls'>Broken</a><a class='item' href='ExternalBrokenUrls'>Broken</a></div>");
            html.Append("<a class='item' href='ExternalRedirectedUrls'>Redirects</a></div>");
            html.Append("</div>");

            return Json(html.ToString());
        }

        /// <summary>
        /// The option array is written by hand as JSON text and then passed to Json, so the
        /// response is a JSON string that contains JSON. The client has to parse it twice. Internal
        /// is the option selected by default.
        /// </summary>
        [HttpGet]
        public IActionResult GetMasterFilterOptions()
        {
            var options = new StringBuilder();

            options.Append('[');

            options.Append("{ \"name\": \"Internal\", \"value\": \"Internal\", \"selected\": true },");
            options.Append("{ \"name\": \"External\", \"value\": \"External\"},");
            options.Append("{ \"name\": \"Page Resources\", \"value\": \"Resources\"},");
            options.Append("{ \"name\": \"Security\", \"value\": \"Security\"},");
            options.Append("{ \"name\": \"Page Titles\", \"value\": \"PageTitles\"},");
            options.Append("{ \"name\": \"Meta Descriptions\", \"value\": \"MetaDescriptions\"},");
            options.Append("{ \"name\": \"Headers\", \"value\": \"Headers\"},");
            options.Append("{ \"name\": \"Robots Directives\", \"value\": \"RobotsDirectives\"},");
            options.Append("{ \"name\": \"Canonicals\", \"value\": \"Canonicals\"}");

            options.Append(']');

            return Json(options.ToString());
        }

        /// <summary>
        /// Returns the sub-filter options for the option query parameter, in the same
        /// double-encoded form. An unknown or missing option gives "[]". Each value names a report,
        /// and the first entry of each list is marked selected.
        /// </summary>
        [HttpGet]
        public IActionResult GetSubFilterOptions()
        {
            var option = Request.GetQueryString("option");
            var options = new StringBuilder();

            options.Append('[');

            switch (option)
            {
                case "Internal":
                    options.Append("{\"name\": \"All\", \"value\": \"InternalUrls\", \"selected\": true},");
                    options.Append("{\"name\": \"HTML\",\"value\": \"InternalHtmlUrls\"},");
                    options.Append("{\"name\": \"Downloads\",\"value\": \"InternalNonHtmlUrls\"},");
                    options.Append("{\"name\": \"Broken\", \"value\": \"InternalBrokenUrls\"},");
                    options.Append("{\"name\": \"Redirects\", \"value\": \"InternalRedirectedUrls\"}");
                    break;
                case "External":
                    options.Append("{\"name\": \"All\", \"value\": \"ExternalUrls\", \"selected\": true},");
                    options.Append("{\"name\": \"HTML\",\"value\": \"ExternalHtmlUrls\"},");
                    options.Append("{\"name\": \"Downloads\",\"value\": \"ExternalNonHtmlUrls\"},");
                    options.Append("{\"name\": \"Broken\",\"value\": \"ExternalBrokenUrls\"},");
                    options.Append("{\"name\": \"Redirects\",\"value\": \"ExternalRedirectedUrls\"}");
                    break;
                case "Resources":
                    options.Append("{\"name\": \"All\", \"value\": \"ResourceUrls\", \"selected\": true},");
                    options.Append("{\"name\": \"Broken\",\"value\": \"ResourceBrokenUrls\"},");
                    options.Append("{\"name\": \"Redirects\",\"value\": \"ResourceRedirectedUrls\"},");
                    options.Append("{\"name\": \"JavaScript\",\"value\": \"ResourceJavaScriptUrls\"},");
                    options.Append("{\"name\": \"CSS\",\"value\": \"ResourceCssUrls\"},");
                    options.Append("{\"name\": \"Images\",\"value\": \"ResourceImagesUrls\"},");
                    options.Append("{\"name\": \"Images Over 100Kb\",\"value\": \"ResourceImagesUrls\"},");
                    options.Append("{\"name\": \"Images Missing Alt Text\",\"value\": \"ResourceImagesUrls\"}");
                    break;
                case "Security":
                    options.Append("{\"name\": \"All\", \"value\": \"SecurityUrls\", \"selected\": true},");
                    options.Append("{\"name\": \"HTTP URLs\",\"value\": \"HttpUrls\"},");
                    options.Append(
                        "{\"name\": \"HTTPS URLs linking to an HTTP URL\",\"value\": \"HttpsUrlLinkingToHttpUrl\"},");
                    options.Append("{\"name\": \"Loads Mixed Content\",\"value\": \"LoadsUnsecureResources\"},");
                    options.Append(
                        "{\"name\": \"URLs with links vulnerable to tabnapping\",\"value\": \"HasVulnerableLinks\"}");
                    break;
                case "PageTitles":
                    options.Append("{\"name\": \"All\", \"value\": \"PageTitles\", \"selected\": true},");
                    options.Append("{\"name\": \"Title tag is missing\", \"value\": \"TitleMissing\"},");
                    options.Append("{\"name\": \"Title tag is empty\", \"value\": \"TitleEmpty\"},");
                    options.Append("{\"name\": \"Title tag is too long\", \"value\": \"TitleTooLong\"},");
                    options.Append("{\"name\": \"Title tag is too short\", \"value\": \"TitleTooShort\"}");
                    break;
                case "MetaDescriptions":
                    options.Append("{\"name\": \"All\", \"value\": \"MetaDescriptions\", \"selected\": true},");
                    options.Append("{\"name\": \"Meta description is missing\", \"value\": \"MetaDescriptionMissing\"},");
                    options.Append("{\"name\": \"Meta description is empty\", \"value\": \"MetaDescriptionEmpty\"},");
                    options.Append("{\"name\": \"Meta description is too long\", \"value\": \"MetaDescriptionTooLong\"},");
                    options.Append("{\"name\": \"Meta description is too short\", \"value\": \"MetaDescriptionTooShort\"}");
                    break;
                case "Headers":
                    options.Append("{\"name\": \"All\", \"value\": \"Header1s\", \"selected\": true},");
                    options.Append("{\"name\": \"H1 is missing\", \"value\": \"Header1Missing\"},");
                    options.Append("{\"name\": \"H1 is empty\", \"value\": \"Header1Empty\"},");
                    options.Append("{\"name\": \"H1 is too long\", \"value\": \"Header1TooLong\"},");
                    options.Append("{\"name\": \"H1 is too short\", \"value\": \"Header1TooShort\"}");
                    break;
                case "RobotsDirectives":
                    options.Append("{\"name\": \"All\", \"value\": \"IndexabilityUrls\", \"selected\": true},");
                    options.Append("{\"name\": \"Indexable\", \"value\": \"IndexableHtmlUrls\"},");
                    options.Append("{\"name\": \"Not Indexable\", \"value\": \"NonIndexableHtmlUrls\"},");
                    options.Append("{\"name\": \"Noindex\", \"value\": \"UrlsByNoindexIndexableStatus\"},");
                    options.Append("{\"name\": \"Noindex Nofollow\", \"value\": \"NoindexNofollowUrls\"},");
                    options.Append("{\"name\": \"Nofollow\", \"value\": \"UrlsByNofollowIndexableStatus\"},");
                    options.Append("{\"name\": \"Disallowed\", \"value\": \"InternalDisallowedUrls\"}");
                    break;
                case "Canonicals":
                    options.Append("{\"name\": \"All\", \"value\": \"Canonicals\", \"selected\": true},");
                    options.Append("{\"name\": \"Missing\", \"value\": \"Header1Missing\"}");
                    break;
            }

            options.Append(']');

            return Json(options.ToString());
        }

        /// <summary>
        /// Writes a structured-data count as a link that calls openStructuredData with a view type
        /// and flags. Doubled braces in the template produce single braces in the output.
        /// SchemaEntities with urlId 42 and value 3 gives the click handler
        /// openStructuredData({explorerType:'Object', urlId:42, hasSchema:true}). A value of "0" or
        /// an unknown key returns false and writes nothing.
        /// </summary>
        internal static bool AddSearchFeaturesCells(System.Text.StringBuilder table, int urlId, string key, string value)
        {
            if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(key, "SchemaEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSchema:true}})\">{value}</a></td>");
                return true;
            }

            // Failed entities and validation errors open the property-level view filtered to
            // errors. Counts of entities and passed entities open the object-level view.
            if (string.Equals(key, "FailedSchemaEntities", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "SchemaValidationErrors", StringComparison.OrdinalIgnoreCase))

            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Property', urlId:{urlId}, hasSchema:true, hasSchemaErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "PassedSchemaEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSchema:true, hasSchemaErrors:false}})\">{value}</a></td>");
                return true;
            }

            // Search-feature counts use hasSearchFeatures instead of hasSchema, and otherwise
            // follow the same Object or Property split as the schema keys above.
            if (string.Equals(key, "GoogleSearchFeatures", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSearchFeatures:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedGoogleSearchFeatures", StringComparison.OrdinalIgnoreCase) || string.Equals(key, "GoogleSearchFeatureValidationErrors", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Property', urlId:{urlId}, hasSearchFeatures:true, hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            // Warnings have their own flag, so the property view can show warnings apart from
            // errors.
            if (string.Equals(key, "GoogleSearchFeatureValidationWarnings", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Property', urlId:{urlId}, hasSearchFeatures:true, hasSearchFeatureWarnings:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "PassedGoogleSearchFeatures", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, hasSearchFeatures:true, hasSearchFeatureErrors:false}})\">{value}</a></td>");
                return true;
            }

            // Each per-feature count opens the object view filtered by a feature label. The label
            // is what the client receives, and it can differ from the key, for example
            // ImageEntities maps to 'ImageObject'.
            if (string.Equals(key, "ArticleEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Article'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "BreadcrumbEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Breadcrumb'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "CarouselEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Carousel'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "CourseEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Course'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "DatasetEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Dataset'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "DiscussionForumEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Discussion Forum'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "EducationQaEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Education Q&A'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "EmployerAggregateRatingEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Employer Aggregate Rating'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "EventEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Event'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "ImageEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'ImageObject'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "JobPostingEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Job Posting'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "LocalBusinessEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Local Business'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "LogoEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Logo'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "MathSolverEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'MathSolver'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "MovieEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Movie'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "PaywalledContentEntities", StringComparison.OrdinalIgnoreCase))
            {
                // Paywalled content keys pass the longer label 'Subscription and Paywalled
                // Content', not a name taken from the key.
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Subscription and Paywalled Content'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "ProductEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Product'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "ProfilePageEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Profile Page'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "QAEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Q&A'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "RecipeEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Recipe'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "ReviewSnippetEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Review Snippet'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "SoftwareAppEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Software App'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "SpeakableEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Speakable'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "VacationRentalEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Vacation Rental'}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "VideoEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Video'}})\">{value}</a></td>");
                return true;
            }

            // The Failed variants pass the same feature label as their plain counterparts and add
            // hasSearchFeatureErrors:true.
            if (string.Equals(key, "FailedArticleEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Article', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedBreadcrumbEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Breadcrumb', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedCarouselEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Carousel', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedCourseEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Course', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedDatasetEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Dataset', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedDiscussionForumEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Discussion Forum', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedEducationQaEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Education Q&A', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedEmployerAggregateRatingEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Employer Aggregate Rating', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedEventEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Event', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedImageEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'ImageObject', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedJobPostingEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Job Posting', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedLocalBusinessEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Local Business', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedLogoEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Logo', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedMathSolverEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'MathSolver', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedMovieEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Movie', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedPaywalledContentEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Subscription and Paywalled Content', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedProductEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Product', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedProfilePageEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Profile Page', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }
            // A Q&A failure count uses the same 'Q&A' label as QAEntities, with the errors flag
            // added.
            if (string.Equals(key, "FailedQAEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Q&A', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedRecipeEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Recipe', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedReviewSnippetEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Review Snippet', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedSoftwareAppEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Software App', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedSpeakableEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Speakable', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            if (string.Equals(key, "FailedVacationRentalEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Vacation Rental', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            // Keys that match no branch return false, so BuildTableRows goes on to its general
            // formatting.
            if (string.Equals(key, "FailedVideoEntities", StringComparison.OrdinalIgnoreCase))
            {
                table.Append($"<td><a ng-click=\"openStructuredData({{explorerType:'Object', urlId:{urlId}, googleSearchFeature:'Video', hasSearchFeatureErrors:true}})\">{value}</a></td>");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether any leaf rule in the tree compares SitemapUrlHash with a text operator.
        /// A rule with no children is tested directly. A group returns true at the first child that
        /// matches. A null rule gives false.
        /// </summary>
        internal static bool ContainsSitemapUrlHashRule(QueryFilter.Rule rule)
        {
            var subRules = rule?.Rules;

            if (subRules == null || subRules.Count <= 0)
            {
                return string.Equals(rule?.Field, "SitemapUrlHash", StringComparison.OrdinalIgnoreCase) &&
                       SitemapTextOperators.Contains(rule.Operator);
            }

            for (var i = 0; i < rule.Rules.Count; i++)
            {
                if (ContainsSitemapUrlHashRule(rule.Rules[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces each SitemapUrlHash leaf that uses a text operator with an equivalent rule on
        /// sitemap hashes, inside the parent's Rules list. Nested groups are handled recursively.
        /// The sitemap list is fetched at most once per group level, only when a rule there needs
        /// it.
        /// </summary>
        internal static void RewriteSitemapUrlHashTextRules(QueryFilter.Rule rule, ProcessDatabaseSession processDatabaseSession)
        {
            var subRules = rule?.Rules;

            if (subRules == null || subRules.Count <= 0)
            {
                return;
            }

            List<XmlSitemap> sitemaps = null;

            for (var i = 0; i < rule.Rules.Count; i++)
            {
                var current = rule.Rules[i];
                var nested = current.Rules;

                // A child that is itself a group is rewritten in place through recursion and is
                // not tested as a leaf.
                if (nested != null && nested.Count > 0)
                {
                    RewriteSitemapUrlHashTextRules(current, processDatabaseSession);
                    continue;
                }

                if (!string.Equals(current.Field, "SitemapUrlHash", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!SitemapTextOperators.Contains(current.Operator))
                {
                    continue;
                }

                sitemaps ??= processDatabaseSession.Query(new FetchXmlSitemapUrlsQuery());
                rule.Rules[i] = BuildRewrittenSitemapRule(current, sitemaps);
            }
        }

        /// <summary>
        /// Turns a text comparison on sitemap URLs into comparisons on the hashes stored with each
        /// URL. The matching sitemaps are found once, and the operator's polarity decides how their
        /// hashes are combined.
        /// </summary>
        private static QueryFilter.Rule BuildRewrittenSitemapRule(QueryFilter.Rule original, List<XmlSitemap> sitemaps)
        {
            var searchText = original.Value?.ToString() ?? string.Empty;
            var isNegative = SitemapNegativeTextOperators.Contains(original.Operator);
            var matching = MatchSitemaps(sitemaps, original.Operator, searchText);

            if (!isNegative)
            {
                // With no matching sitemap, no URL can satisfy a positive comparison. The rule
                // becomes an equality on the fixed value that the note says matches nothing.
                if (matching.Count == 0)
                {
                    return new QueryFilter.Rule
                    {
                        Field = "SitemapUrlHash",
                        Operator = "Equals",
                        Type = "integer",
                        Value = "-999999999" // ensure nothing matches
                    };
                }

                if (matching.Count == 1)
                {
                    return new QueryFilter.Rule
                    {
                        Field = "SitemapUrlHash",
                        Operator = "Equals",
                        Type = "integer",
                        Value = matching[0].SitemapUrlHash.ToString(CultureInfo.InvariantCulture)
                    };
                }

                // Several matches become an OR group of equalities, one for each matching sitemap
                // hash.
                return new QueryFilter.Rule
                {
                    Condition = "OR",
                    Rules = matching
                        .Select(s => new QueryFilter.Rule
                        {
                            Field = "SitemapUrlHash",
                            Operator = "Equals",
                            Type = "integer",
                            Value = s.SitemapUrlHash.ToString(CultureInfo.InvariantCulture)
                        })
                        .ToList()
                };
            }

            // For a negative operator with no matches, every URL passes. The replacement is Is Set
            // OR Not Set, which accepts rows with and without a sitemap hash.
            if (matching.Count == 0)
            {
                return new QueryFilter.Rule
                {
                    Condition = "OR",
                    Rules = new List<QueryFilter.Rule>
                    {
                        new QueryFilter.Rule
                        {
                            Field = "SitemapUrlHash",
                            Operator = "Is Set",
                            Type = "integer"
                        },
                        new QueryFilter.Rule
                        {
                            Field = "SitemapUrlHash",
                            Operator = "Not Set",
                            Type = "integer"
                        }
                    }
                };
            }

            // Otherwise a URL passes when its hash differs from every matching hash, or when it
            // has no sitemap. If "Does not Contain" matches sitemaps with hashes 11 and 22, the
            // result is (not 11 AND not 22) OR Not Set. A single match skips the AND group.
            var excludeRules = matching
                .Select(s => new QueryFilter.Rule
                {
                    Field = "SitemapUrlHash",
                    Operator = "Does not Equal",
                    Type = "integer",
                    Value = s.SitemapUrlHash.ToString(CultureInfo.InvariantCulture)
                })
                .ToList();

            var excludeBranch = excludeRules.Count == 1
                ? excludeRules[0]
                : new QueryFilter.Rule
                {
                    Condition = "AND",
                    Rules = excludeRules
                };

            return new QueryFilter.Rule
            {
                Condition = "OR",
                Rules = new List<QueryFilter.Rule>
                {
                    excludeBranch,
                    new QueryFilter.Rule
                    {
                        Field = "SitemapUrlHash",
                        Operator = "Not Set",
                        Type = "integer"
                    }
                }
            };
        }

        /// <summary>
        /// Negative operators use the same match as their positive forms, and
        /// BuildRewrittenSitemapRule handles the negation. All comparisons ignore case. An unknown
        /// operator matches nothing.
        /// </summary>
        private static List<XmlSitemap> MatchSitemaps(List<XmlSitemap> sitemaps, string op, string searchText)
        {
            switch (op)
            {
                case "Equals":
                case "Does not Equal":
                    return sitemaps.Where(s => string.Equals(s.SitemapUrl, searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                case "Contains":
                case "Does not Contain":
                    return sitemaps.Where(s => s.SitemapUrl.Contains(searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                case "Starts With":
                case "Does not Start With":
                    return sitemaps.Where(s => s.SitemapUrl.StartsWith(searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                case "Ends With":
                case "Does not End With":
                    return sitemaps.Where(s => s.SitemapUrl.EndsWith(searchText, StringComparison.OrdinalIgnoreCase)).ToList();
                default:
                    return new List<XmlSitemap>();
            }
        }

        /// <summary>
        /// Operator names are matched exactly and case-sensitively, so a rule must spell these
        /// names exactly as written here to be rewritten.
        /// </summary>
        private static readonly HashSet<string> SitemapTextOperators = new HashSet<string>(StringComparer.Ordinal)
        {
            "Equals",
            "Does not Equal",
            "Contains",
            "Does not Contain",
            "Starts With",
            "Does not Start With",
            "Ends With",
            "Does not End With"
        };

        /// <summary>
        /// The subset whose rewrite excludes the matching sitemaps instead of selecting them.
        /// </summary>
        private static readonly HashSet<string> SitemapNegativeTextOperators = new HashSet<string>(StringComparer.Ordinal)
        {
            "Does not Equal",
            "Does not Contain",
            "Does not Start With",
            "Does not End With"
        };
    }
