/*
 * Serves an anchor text explorer for a website audit crawl. Each endpoint loads the crawl with
 * GetWebsiteAuditCrawlAndCreateDatabaseSession, then QueryCount and Query build query settings
 * from the posted request, run an AnchorTextQuery through ProcessDatabaseSession, and answer with
 * JSON. Query renders the whole result as an HTML table: header links and dropdown items carry
 * data-field and data-direction attributes, and BuildTableRows fills the body. When the request
 * holds a true a.IsInternal predicate, the SponsoredLinks and UgcLinks columns are dropped from
 * both the header and the body. CreateQueryBuilderFilters returns the filter definitions instead.
 */
namespace Dalrotix.Core.Api.Controllers;

using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Internal;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

public sealed class AnchorTextExplorerController : BaseController
{
    public AnchorTextExplorerController()
    {
        // The logger is rebound so that entries carry the concrete controller type as their
        // context.
        Logger = Logger.ForContext(this.GetType());
    }

    [HttpPost]
    public IActionResult QueryCount([FromBody] AnchorTextExplorerRequest explorerRequest)
    {
        // total stays 0 when any step throws or the query reports an error, so the client always
        // gets a JSON object with a total.
        var total = 0;

        try {
            
            // The request's paging is overwritten before querying because only the total is sent
            // back, not the items.
            explorerRequest.PageIndex = 1;
            explorerRequest.PageSize = 1;

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var result = GetQueryResults(explorerRequest, websiteAuditCrawl);

            // A result that carries an error string counts as no result, and total stays 0.
            if (result.Error.IsNullOrEmpty()) {
                total = result.Total;
            }

        }
        catch(Exception ex) { }

        return Json(new { total });
    }

    [HttpPost]
    public IActionResult Query([FromBody] AnchorTextExplorerRequest explorerRequest)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

        try {
            var results = GetQueryResults(explorerRequest, websiteAuditCrawl);

            if (results.Error.IsNotNullOrEmpty()) {
                // The error response has the same shape as a success: a one-cell table holding the
                // HTML-encoded message, total 0 and no columns.
                return Json(new {
                    error = results.Error,
                    table = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " + System.Web.HttpUtility.HtmlEncode(results.Error) + "</td></tr></table>",
                    total = 0,
                    columns = Array.Empty<string>()
                });
            }

            // True only when some predicate targets a.IsInternal with a value that
            // Convert.ToBoolean reads as true, such as "true". A value of "false" gives false, and
            // a value it cannot convert throws into the catch below.
            var hasInternalFilter = explorerRequest.Predicates.Any(p => string.Equals(p.Field, "a.IsInternal", StringComparison.Ordinal) && Convert.ToBoolean(p.Value));
            // The column catalogue comes from the AnchorText model with the "a" prefix. Row Number
            // is appended so that a header with that display name can also be matched.
            var columns = DataBuilder.Columns<AnchorText>("a");

            columns.Add(new Column {
                DisplayName = "Row Number",
                PropertyName = "a.RowNumber",
                Type = typeof(int)
            });

            var table = new StringBuilder();
            table.Append("<table class=\"ui celled very compact striped table data-grid\">");
            table.Append("<thead>");
            table.Append("<tr>");
            // count counts the header cells written by the loop, not the fixed Row cell, and later
            // becomes the colspan of the empty-results row.
            var count = 0;

            // RowNumber
            table.Append("<th class=\"collapsing\">Row</th>");
            // The last header name is compared ordinally, case-sensitively, with the matched
            // column's DisplayName to add the last-column class.
            var last = results.Headers.LastOrDefault();
            foreach (var header in results.Headers) {

                // Headers are matched to columns by upper-cased display name. If nothing matches,
                // column is null, the property reads below throw, and the request ends in the
                // logged catch with an empty table.
                var column = columns.FirstOrDefault(c => string.Equals(c.DisplayName.ToUpper(), header.ToUpper(), StringComparison.Ordinal));
                
                if (hasInternalFilter && (string.Equals(column.PropertyName, "a.SponsoredLinks", StringComparison.Ordinal) || string.Equals(column.PropertyName, "a.UgcLinks", StringComparison.Ordinal))) {
                    continue;
                }

                // Dots become underscores, so "a.Links" gives the class "a_Links".
                var columnHeaderClass = column.PropertyName.Replace(".", "_");

                if (string.Equals(last, column.DisplayName, StringComparison.Ordinal)) {
                    table.Append($"<th class=\"{columnHeaderClass} last-column\">");
                }
                else {
                    table.Append($"<th class=\"{columnHeaderClass}\">");
                }
                count++;

                // Unsorted columns show a grey icon, and a click on the header asks for Desc.
                var up = "<i class=\"grey sort icon\"></i>";
                var direction = "Desc";
                SortOperator? sortOperator = null;
                string desc = string.Empty;
                string asc = string.Empty;

                // When the request sorts on this column, the header link asks for the opposite
                // direction on the next click (Asc gives Desc, Desc gives Asc), and the matching
                // dropdown item is marked selected.
                if (explorerRequest.Sort.HasItems()) {

                    var requestedSort = explorerRequest.Sort.FirstOrDefault(s => string.Equals(s.Field, column.PropertyName, StringComparison.Ordinal));

                    if (requestedSort is not null) {

                        sortOperator = requestedSort.Operator;

                        if (sortOperator == SortOperator.Asc) {
                            asc = "selected";
                            up = "<i class=\"black sort ascending icon\"></i>";
                            direction = "Desc";
                        }
                        else {
                            desc = "selected";
                            up = "<i class=\"black sort descending icon\"></i>";
                            direction = "Asc";
                        }
                    }
                }

                var displayHeader = header;
                table.Append($"<a class=\"sort\" data-direction=\"{direction}\" data-field=\"{column.PropertyName}\" title=\"{column.DisplayName}\">{displayHeader} {up}</a>");
                table.Append("<div class=\"ui dropdown right icon item sort\">");
                table.Append("<i class=\"ellipsis vertical icon\"></i>");
                table.Append("<div class=\"menu\">");

                // We just need the underlying type, so can't use the SchemaColumn data type
                if (column.Type == typeof(string)) {
                    table.Append($"<a class=\"item sort {asc}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                    table.Append($"<a class=\"item sort {desc}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                }
                else if (column.Type == typeof(bool)) {
                    table.Append($"<a class=\"item sort {asc}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                    table.Append($"<a class=\"item sort {desc}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                }
                else {
                    // Every type other than string and bool, numbers included, gets the numeric
                    // sort icons.
                    table.Append($"<a class=\"item sort {asc}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                    table.Append($"<a class=\"item sort {desc}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                }

                if (sortOperator.HasValue) {
                    // Clear Sort sends an empty direction and is offered only for the column that
                    // is currently sorted.
                    table.Append($"<a class=\"item sort\" data-direction=\"\" data-field=\"{column.PropertyName}\"><i class=\"remove icon\"></i> Clear Sort</a>");
                }

                table.Append($"</div>");
                table.Append($"</th>");
            }

            table.Append("</tr>");
            table.Append("</thead>");
            table.Append("<tbody>");

            // With no items, a single row spans count cells and shows the empty message.
            if (results.Items.HasItems()) {

                BuildTableRows(results, table, explorerRequest);
            }
            else {
                table.Append("<tr>");
                table.Append(CultureInfo.InvariantCulture, $"<td colspan=\"{count}\">");
                table.Append("No Anchor Text found.");
                table.Append("</td>");
                table.Append("</tr>");
            }

            table.Append("</tbody>");
            table.Append("</table>");

            return Json(new {
                table = table.ToString(),
                total = results.Total,
                columns = results.Settings.Columns.Select(c => c.PropertyName)
            });
        }
        catch(Exception ex) {
            // Any failure is logged with the crawl id, and the method falls through to the empty
            // response below.
            Logger.Error(ex, "Error whilst building anchor text explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);
        }

        return Json(new {
            table = string.Empty,
            total = 0,
            columns = Array.Empty<string>()
        });
    }

    private static void BuildTableRows(AnchorTextQueryResults results, StringBuilder table, AnchorTextExplorerRequest explorerRequest)
    {
        // Same predicate test as in Query. The resulting "true" or "false" string is written into
        // the internal parameter of every generated link.
        var hasInternalFilter = explorerRequest.Predicates.Any(p => string.Equals(p.Field, "a.IsInternal", StringComparison.Ordinal) && Convert.ToBoolean(p.Value));
        var internalBool = hasInternalFilter ? "true" : "false";
        
        foreach (var item in results.Items) {
            try{
                // Items are read as dictionaries keyed by column name, and any item that is not
                // one is skipped.
                var row = item as IDictionary<string, object>;
            
                if (row is null) {
                    continue;
                }

                // ng-non-bindable tells AngularJS not to compile the row's contents, so braces in
                // crawled text are not evaluated as bindings.
                table.Append("<tr ng-non-bindable>");
                // RowNumber and Text are read before any cell is written. A missing key throws
                // into the outer catch, and the loop moves on to the next item.
                var rowIndex = row["RowNumber"].ToString();
                var anchorText = row["Text"].ToString();

                // One cell is written per key, in the row's own key order. The keys have no "a."
                // prefix, which is why the internal filter compares bare names here.
                foreach (var column in row.Keys) {
                    if (hasInternalFilter && (string.Equals(column, "SponsoredLinks", StringComparison.Ordinal) || string.Equals(column, "UgcLinks", StringComparison.Ordinal))) {
                        continue;
                    }

                    // A failure in one cell is swallowed and that cell is left out, while the rest
                    // of the row is still written.
                    try {
                        var data = row[column];

                        if (string.Equals(column, "RowNumber", StringComparison.Ordinal)) {
                            table.Append($"<td class=\"collapsing\">{rowIndex}</td>");
                            continue;
                        }
                        else if (string.Equals(column, "Text", StringComparison.Ordinal)) {
                            table.Append($"<td>");
                            // Quotes and braces become HTML entities when the text is placed
                            // into the link and the tooltip.

                            table.Append($"<a class=\"black\" href='#/reports/anchor-text-explorer?filter=-1&internal={internalBool}&anchorTextContains={System.Web.HttpUtility.UrlEncode(anchorText)}'>");

                            // Text longer than 85 characters shows its first 85 characters
                            // followed by "...", and the full encoded text goes into data-content.
                            // For example, a 100-character text shows characters 0 to 84.
                            if (anchorText.Length > 85) {

                                var truncated = anchorText.Substring(0, 85);
                                var sb = $"<span class=\"ui flowing\" data-content=\"{EncodeAnchorText(anchorText)}\"><i class=\"unhide icon\"></i>{EncodeAnchorText(truncated)}...</span>";
                                table.Append($"{sb}");
                            }
                            else {
                                table.Append($"{EncodeAnchorText(anchorText)}");
                            }

                            table.Append($"</a>");
                            table.Append($"</td>");
                            continue;
                        }

                        var value = data.ToString();
                        // A non-zero Links count becomes a link to the link explorer filtered by
                        // this anchor text, with distinct set and the total passed along. A count
                        // of "0" falls through to a plain cell.
                        if (string.Equals(column, "Links", StringComparison.Ordinal) && !string.Equals(value, "0", StringComparison.Ordinal)) {
                            table.Append($"<td><a class=\"black\" href='#/reports/link-explorer?filter=All&internal={internalBool}&anchorText={System.Web.HttpUtility.UrlEncode(anchorText)}&distinct=true&total={System.Web.HttpUtility.UrlEncode(value)}'>{System.Web.HttpUtility.HtmlEncode(value)}</a></td>");
                        }
                        else if (string.Equals(column, "NonDescriptiveText", StringComparison.Ordinal) && string.Equals(value, "Not Set", StringComparison.Ordinal)) {
                            table.Append("<td>No</td>");
                        }
                        else {
                            table.Append($"<td>{System.Web.HttpUtility.HtmlEncode(value)}</td>");
                        }
                    }
                    catch { }
                }

                table.Append("</tr>");
            }
            catch(Exception ex) { }
        }
    }

    /// <summary>
    /// HtmlEncode leaves braces alone, so they are replaced afterwards: "{x}" becomes
    /// "&amp;#123;x&amp;#125;". This keeps double-brace expressions from appearing literally in the
    /// tooltip markup.
    /// </summary>
    private static string EncodeAnchorText(string text)
    {
        return System.Web.HttpUtility.HtmlEncode(text).Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
    }

    [HttpPost]
    public IActionResult CreateQueryBuilderFilters([FromBody] ExplorerRequest explorerRequest)
    {
        try {
            
            GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            // Here the field is the bare "IsInternal" and only the presence of the predicate
            // matters, not its value. Null Predicates gives false.
            var hasInternalFilter = explorerRequest.Predicates?.Any(p => string.Equals(p.Field, "IsInternal", StringComparison.Ordinal)) ?? false;
            var queryFilters = AnchorTextQueryBuilderFilters.Build(hasInternalFilter);
            return Json(queryFilters);
        }
        catch {
            // Ignore - automatic error analysis is too noisy/irrelevant here.
        }

        // false is returned for any failure, including a crawl that cannot be loaded.
        return Json(false);
    }

    internal AnchorTextQueryResults GetQueryResults(AnchorTextExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
    {
        var querySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl);
        // The query may return null. Both callers run this inside exception handlers, which cover
        // reading Error on a null result.
        var queryResults = ProcessDatabaseSession.Query(new AnchorTextQuery(querySettings, explorerRequest.PageNumber, explorerRequest.PageSize));

        if (queryResults is not null) {
            // Settings are attached so that Query can send back the selected column names with the
            // table.
            queryResults.Settings = querySettings;
        }

        return queryResults;
    }

    public static AnchorTextQuerySettings GetReportQuerySettings(AnchorTextExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
    {
        var querySettings = new AnchorTextQuerySettings(websiteAuditCrawl);

        // The settings are built in a fixed order: rule, predicates, sorts, distinct, columns.
        if (explorerRequest.Rule is not null) {
            querySettings.AddRule(explorerRequest.Rule);
        }

        querySettings.AddPredicates(explorerRequest.Predicates);

        if (!explorerRequest.Sort.HasItems()) {
            // The default sort (Links, descending) is written back into the request itself. Query
            // reads explorerRequest.Sort after this call, so the Links header then shows as sorted
            // descending.
            explorerRequest.Sort = new List<Sort>() {
                new Sort {
                    Field = "a.Links",
                    Operator = SortOperator.Desc
                }
            };
        }

        querySettings.AddSorts(explorerRequest.Sort);
        querySettings.Distinct = explorerRequest.Distinct;
        querySettings.AddColumnsByName(explorerRequest.Columns);

        return querySettings;
    }
}
