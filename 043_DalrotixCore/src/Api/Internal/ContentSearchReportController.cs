/*
 * Serves the content search explorer for a website audit crawl as JSON holding server-built HTML,
 * plus the option list and filters the page uses around it. Query, QueryCount and the public
 * GetReportQuerySettings all reach the data through GetQueryResults, which builds query settings
 * from the request (rule, predicates, chosen or default columns, sorts) and runs a
 * ContentSearchQuery against the process database session. Each action first calls
 * GetWebsiteAuditCrawlAndCreateDatabaseSession, because the later steps read
 * ProcessDatabaseSession and need that call to have run first. Content search columns share the
 * property name form "csd" + JoinAlias() + ".Count" across the settings, the table headers, the
 * default sort and the column options.
 */
using System.Globalization;
using System.Text;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.ContentSearch.Commands;
using Dalrotix.Core.ContentSearch.Queries;
using Dalrotix.Core.ContentSearch.Requests;
using Dalrotix.Core.Data;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Api.Internal;
/// <summary>
/// Content Search Reports Controller
/// </summary>
public sealed class ContentSearchReportController : BaseController
{
    public ContentSearchReportController()
    {
        // Scopes the inherited logger to the concrete controller type, so log entries carry this
        // class as their source context.
        this.Logger = this.Logger.ForContext(this.GetType());
    }
 
    /// <summary>
    /// Gets a list of available Content Search Terms
    /// </summary>
    [HttpGet]
    public List<ContentSearchItem> GetWebsiteAuditCrawlContentSearchItems()
    {
        var request = this.GetModel<WebsiteAuditCrawlRequest>();
        var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(
            request.WebsiteAuditCrawlId
        );
        // Either the crawl or its settings may be missing, and the null-conditional chain then
        // gives null, which the next line turns into an empty list.
        var contentSearchItems = websiteAuditCrawl?.Settings?.DisplayContentSearchItems;
        return contentSearchItems ?? [];
    }
    
    /// <summary>
    /// Query Content Search Explorer
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Query([FromBody] ContentSearchExplorerRequest explorerRequest)
    {
        var websiteAuditCrawl =
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

        try
        {
            // The terms are rebuilt here only to check that some exist. GetQueryResults rebuilds
            // them again for the query itself.
            var searchItems = ContentSearcher.RebuildContentSearchItems(
                this.ProcessDatabaseSession,
                websiteAuditCrawl.Settings
            );

            // Returns an error payload in the same shape as a successful response (error, table,
            // count, columns), with a single-cell table in place of data rows.
            if (searchItems == null || searchItems.Count == 0)
            {
                return this.Json(
                    new
                    {
                        error = "No Content Search Terms",
                        table =
                            "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> No Saved Content Search Terms Found</td></tr></table>",
                        count = 0,
                        columns = Array.Empty<string>()
                    }
                );
            }

            // Delete all table entries that do not have content
            this.ProcessDatabaseSession.ExecuteCommand(new DeleteZeroContentSearchEntriesCommand());

            // The delete command above runs first, so entries with no content are already gone
            // when the results query runs.
            var result = await this.GetQueryResults(explorerRequest, websiteAuditCrawl);

            if (result.Error.IsNotNullOrEmpty())
            {
                // The error text is HTML-encoded before it is put into the single-cell message
                // table. The raw text is still returned in the error field.
                return this.Json(
                    new
                    {
                        error = result.Error,
                        table =
                            "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " +
                            HttpUtility.HtmlEncode(result.Error) +
                            "</td></tr></table>",
                        count = 0,
                        columns = Array.Empty<string>()
                    }
                );
            }

            var exportColumns = new List<Column>();
            // The URL resource columns, aliased "u", are the base set of export columns. The loop
            // below adds one column for each content search term that appears in the result
            // headers.
            var urlColumns = DataBuilder.Columns<UrlResource>("u");
            exportColumns.AddRange(urlColumns);

            var table = new StringBuilder();
            table.Append(
                "<table class=\"ui celled very compact striped table data-grid\">"
            );

            // Add headers
            var columnCount = 0;

            // First we order based on ContentSearchItem Count, so we can put proper columns in order
            var summaries = this.ProcessDatabaseSession.Query(
                    new ContentSearchDataAggregateQuery()
                )
                .OrderByDescending(c => c.Total);

            table.Append("<thead><tr>");

            foreach (var item in summaries)
            {
                // Find the column for this row
                var csItem = searchItems.FirstOrDefault(s => s.KeyHash == item.KeyHash);
                if (csItem == null)
                {
                    continue;
                }

                var displayName = csItem.DisplayName();
                // If the header has text...
                if (displayName.Trim().IsNullOrEmpty())
                {
                    continue;
                }

                // Get the corresponding header
                var information = result.Headers.FirstOrDefault(h => string.Equals(h.ToUpper(), displayName.ToUpper(), StringComparison.Ordinal));
                if (information == null)
                {
                    continue;
                }

                var exportColumn = new Column
                {
                    DisplayName = displayName,
                    PropertyName = "csd" + csItem.JoinAlias() + ".Count",
                };
                exportColumns.Add(exportColumn);
            }

            // The last result header gets a "last-column" class. It is compared case-sensitively
            // against each matched column's display name.
            var lastColumn = result.Headers.LastOrDefault();

            // The "Row" header is written before the loop and is not counted in columnCount.
            table.Append("<th class=\"collapsing\">Row</th>");
            foreach (var header in result.Headers)
            {
                // A result header with no matching export column gets no th element. Only matched
                // headers are counted.
                var column = exportColumns.FirstOrDefault(c => string.Equals(c.DisplayName.ToUpper(), header.ToUpper(), StringComparison.Ordinal));
                if (column == null)
                {
                    continue;
                }

                // Dots are replaced so the property name can be used as a CSS class. For example,
                // a property "csd3.Count" gives the class "csd3_Count".
                var classHeader = column.PropertyName.Replace(".", "_");
                var isLastColumn = string.Equals(lastColumn, column.DisplayName, StringComparison.Ordinal);
                // The URL column gets the same first-column classes and the 500 width that
                // BuildTableRows gives each URL cell.
                if (string.Equals(column.PropertyName, "u.Url", StringComparison.Ordinal))
                {
                    table.Append(
                        $"<th class=\"first-column url url-column {classHeader}\" width=\"500\">");
                }
                else if (isLastColumn && column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                {
                    table.Append($"<th class=\"url url-column {classHeader} last-column\">");
                }
                else if (isLastColumn)
                {
                    table.Append($"<th class=\"{classHeader} last-column\">");
                }
                else if (column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                {
                    table.Append($"<th class=\"url url-column {classHeader}\">");
                }
                else
                {
                    table.Append($"<th class=\"{classHeader}\"");
                    if (column.DisplayName.Contains("URL Rank"))
                    {
                        // The display name is encoded, joined to a learn-more link, and the whole
                        // string is encoded again for the attribute. The data-html value therefore
                        // decodes to HTML markup in which the display name is still escaped.
                        table.Append(" data-html=\"" + HttpUtility.HtmlEncode(HttpUtility.HtmlEncode(column.DisplayName) +
                                " - <a href='#' onclick='openUrlRankLearnMoreUrl()'>learn more</a>") + "\" data-variation=\"small\"");
                    }

                    table.Append(">");
                }

                columnCount++;
                table.Append(HttpUtility.HtmlEncode(header));
                table.Append("</th>");
            }

            table.Append("</tr></thead><tbody>");

            if (result.Items.HasItems())
            {
                BuildTableRows(result, table);
            }
            else
            {
                table.Append("<tr>");
                // The no-results cell spans columnCount, the number of data headers written above.
                table.Append(CultureInfo.InvariantCulture, $"<td colspan=\"{columnCount}\">");
                table.Append(@"No Content Search items found.");
                table.Append("</td>");
                table.Append("</tr>");
            }

            // The count is the query's Total rather than the number of rows rendered. The columns
            // list gives the property names of the settings' columns.
            return this.Json(
                new
                {
                    table = table.ToString(),
                    count = result.Total,
                    columns = result.Settings.Columns.Select(c => c.PropertyName)
                });
        }
        catch (Exception ex)
        {
            // After an exception is logged, the method falls through to the empty-table response
            // below. No error field is sent to the caller.
            this.Logger.Error(ex, "Error whilst building content search explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);
        }

        return this.Json(new { table = string.Empty, count = 0, columns = Array.Empty<string>() });
    }

    /// <summary>
    /// Appends one tr element per result row to the shared builder. Cells follow the order of each
    /// row dictionary's keys.
    /// </summary>
    private static void BuildTableRows(
        ContentSearchQueryResults results,
        StringBuilder table
    )
    {
        foreach (var rowItem in results.Items)
        {
            try
            {
                // Rows that are not string-keyed dictionaries are skipped.
                if (rowItem is not IDictionary<string, object> dict)
                {
                    continue;
                }

                // Add a column for the row number
                var rowNumber = dict["RowNumber"].ToString();
                // The URL is HTML-encoded, and braces are then replaced with numeric entities so
                // no literal brace characters reach the markup. The tr element is also marked
                // ng-non-bindable.
                var rowUrl = HttpUtility.HtmlEncode(dict["Url"].ToString()).
                    Replace("{", "&#123;").
                    Replace("}", "&#125;");

                UriHelper.TryCreate(rowUrl);
                
                var urlId = Convert.ToInt32(dict["Id"], CultureInfo.InvariantCulture);
                table.Append(CultureInfo.InvariantCulture, $"<tr ng-non-bindable data-id=\"{urlId}\">");
                foreach (var c in dict.Keys)
                {
                    try
                    {
                        // Id is written only as the row's data-id attribute, and UrlHash is not
                        // shown at all.
                        if (string.Equals(c, "Id", StringComparison.Ordinal) || string.Equals(c, "UrlHash", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // A null value becomes an empty string, so a null cell renders as an empty
                        // td.
                        object value = dict[c] ?? string.Empty;
                        string displayValue = value.ToString() ?? string.Empty;

                        // Row number
                        if (string.Equals(c, "RowNumber", StringComparison.Ordinal))
                        {
                            table.Append(CultureInfo.InvariantCulture, $"<td class=\"collapsing\">{rowNumber}</td>");
                            continue;
                        }

                        // URL...
                        if (string.Equals(c, "Url", StringComparison.Ordinal))
                        {
                            table.Append(
                                "<td ng-non-bindable class=\"first-column url url-column\" width=\"500\">");
                            table.Append("<div class=\"contain\">");

                            table.Append(
                                "<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");

                            table.Append(CultureInfo.InvariantCulture, $"<span class=\"row-url\" title=\"{rowUrl}\">");

                            // The visible text is cut to the first 100 characters of the encoded
                            // URL, while the title attribute keeps the full encoded URL.
                            if (rowUrl.Length < 100)
                            {
                                table.Append(rowUrl);
                            }
                            else
                            {
                                table.Append(rowUrl.AsSpan(0, 100));
                            }

                            table.Append("</span>");

                            table.Append("</div>");
                            table.Append("</td>");
                            continue;
                        }

                        // Pretty output fixes
                        if (string.Equals(displayValue, "Not Set", StringComparison.Ordinal))
                        {
                            // A "Not Set" value is shown as 0.
                            table.Append("<td>0</td>");
                            continue;
                        }

                        var encodedValue = HttpUtility.HtmlEncode(displayValue);
                        // The cut is taken after encoding, so a value is limited to 60 encoded
                        // characters, and an entity such as "&amp;" can be broken at the boundary.
                        if (encodedValue.Length > 60)
                        {
                            table.Append(CultureInfo.InvariantCulture,$"<td>{encodedValue.AsSpan(0, 60)}</td>");
                        }
                        else
                        {
                            table.Append(CultureInfo.InvariantCulture,$"<td>{encodedValue}</td>");
                        }
                    }
                    catch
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
    /// Builds Content Search Query Builder Filters
    /// </summary>
    [HttpPost]
    public IActionResult CreateQueryBuilderFilters([FromBody] ContentSearchExplorerRequest explorerRequest)
    {
        // Any failure in loading the crawl or building the filters is swallowed, and the action
        // answers with JSON false.
        try
        {
            var websiteAuditCrawl =
                this.GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            var filters = ContentSearchQueryBuilderFilters.Build(
                this.ProcessDatabaseSession,
                websiteAuditCrawl,
                explorerRequest.Columns
            );

            return this.Json(filters);
        }
        catch
        {
        }

        return this.Json(false);
    }

    /// <summary>
    /// Counts the Content Search Explorer results
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> QueryCount([FromBody] ContentSearchExplorerRequest explorerRequest)
    {
        var count = 0;

        try
        {
            // Paging is forced to one item per page. Only the Total from the result is read.
            explorerRequest.PageIndex = 1;
            explorerRequest.PageSize = 1;

            var websiteAuditCrawl =
                this.GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            var result = await this.GetQueryResults(explorerRequest, websiteAuditCrawl);

            // A result that carries an error leaves the count at 0.
            if (result.Error.IsNullOrEmpty())
            {
                count = result.Total;
            }
        }
        catch
        {
        }

        return this.Json(new { count = count });
    }

    /// <summary>
    /// Search terms must exist. If none are found, the method returns a result with the error set
    /// and the settings attached, without querying.
    /// </summary>
    internal async Task<ContentSearchQueryResults> GetQueryResults(
        ContentSearchExplorerRequest explorerRequest,
        WebsiteAuditCrawl websiteAuditCrawl
    )
    {
        // Settings are built before the terms check, so the error result can still carry them.
        var settings = await GetReportQuerySettings(this.ProcessDatabaseSession, explorerRequest, websiteAuditCrawl);

        var searchItems = ContentSearcher.RebuildContentSearchItems(
            this.ProcessDatabaseSession,
            websiteAuditCrawl.Settings
        );

        if (searchItems == null || searchItems.Count == 0)
        {
            return new ContentSearchQueryResults
                { Error = "No saved Content Search Terms Found", Settings = settings };
        }

        var results = this.ProcessDatabaseSession.Query(
            new ContentSearchQuery(
                websiteAuditCrawl,
                searchItems,
                settings,
                explorerRequest.PageNumber,
                explorerRequest.PageSize
            )
        );

        // The settings used are attached to the results, so Query can read the chosen columns back
        // from them.
        if (results != null)
        {
            results.Settings = settings;
        }


        return results;
    }

    /// <summary>
    /// Applies the request's rule and predicates, then picks the columns. It can also write a
    /// default Sort back onto explorerRequest, and AddSorts at the end applies the request's sorts.
    /// </summary>
    public static async Task<ContentSearchQuerySettings> GetReportQuerySettings(ProcessDatabaseSession processDatabaseSession, ContentSearchExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
    {
        var searchItems = ContentSearcher.RebuildContentSearchItems(
            processDatabaseSession,
            websiteAuditCrawl.Settings
        );

        var settings = new ContentSearchQuerySettings(websiteAuditCrawl, searchItems);

        // If we have a rule, add it here
        if (explorerRequest.Rule != null)
        {
            settings.AddRule(explorerRequest.Rule);
        }

        // If we have in memory predicates, add them
        settings.AddPredicates(explorerRequest.Predicates);

        // The term match totals are ordered by Total, highest first. They are only used when no
        // columns are given.
        var summaries = processDatabaseSession.Query(
                new ContentSearchDataAggregateQuery()
            )
            .OrderByDescending(c => c.Total);

        // If we have chosen columns, apply those, or..
        if (explorerRequest.Columns.HasItems())
        {
            // When columns are chosen and no sort is set, the first chosen column whose name
            // starts with "csd" becomes a descending sort. For example, columns ["Url",
            // "csd2.Count"] give a sort on csd2.Count, descending.
            settings.AddColumnsByName(explorerRequest.Columns);

            if (!explorerRequest.Sort.HasItems())
            {
                foreach (var column in explorerRequest.Columns)
                {
                    if (column.StartsWith("csd", StringComparison.Ordinal))
                    {
                        explorerRequest.Sort =
                        [
                            new Sort
                            {
                                Field = column,
                                Operator = SortOperator.Desc
                            }
                        ];
                        break;
                    }
                }
            }
        }
        else if (!explorerRequest.Updated)
        {
            // Add 50 most content search columns
            var counter = 0;
            foreach (var item in summaries.Take(50))
            {
                // Find the column for this row
                var csItem = searchItems.FirstOrDefault(s => s.KeyHash == item.KeyHash);
                if (csItem == null)
                {
                    continue;
                }

                var displayName = csItem.DisplayName();
                // If the header has text...
                if (displayName.Trim().IsNullOrEmpty())
                {
                    continue;
                }

                if (counter == 50)
                {
                    break;
                }

                // The first term kept, which has the highest Total, becomes the default descending
                // sort, but only if the request has no sort.
                if (counter == 0 && !explorerRequest.Sort.HasItems())
                {
                    explorerRequest.Sort =
                    [
                        new Sort
                        {
                            Field = "csd" + csItem.JoinAlias() + ".Count",
                            Operator = SortOperator.Desc
                        }
                    ];
                }

                counter++;

                var column = new ExplorerColumn
                {
                    DisplayName = displayName,
                    PropertyName = "csd" + csItem.JoinAlias() + ".Count",
                };
                settings.Columns.Add(column);
            }
        }

        settings.AddSorts(explorerRequest.Sort);
        return settings;
    }

    /// <summary>
    /// Column options
    /// </summary>
    [HttpPost]
    public IActionResult ColumnOptions([FromBody] ContentSearchExplorerRequest columnRequest)
    {
        var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(
            columnRequest.WebsiteAuditCrawlId
        );

        // These are the standard internal URL column groups for the crawl. The search terms group
        // is added to them below.
        var columns = DataBuilder.ExplorerColumnsGroups<UrlResource>(
            ReportUrlScope.Internal,
            websiteAuditCrawl
        ).ToList();

        var searchItems = ContentSearcher.RebuildContentSearchItems(
            this.ProcessDatabaseSession,
            websiteAuditCrawl.Settings
        );

        var e = new StringBuilder();

        // With no search terms, the response body is empty, and no standard column options are
        // sent either.
        if (searchItems != null && searchItems.Count > 0)
        {
            // Create category of displayed Content Search Terms
            var searchItemsGroup = new ExplorerColumnGroup();
            searchItemsGroup.Name = "Search Terms";
            searchItemsGroup.Columns = [];

            foreach (var item in searchItems)
            {
                var column = new ExplorerColumn
                {
                    DisplayName = item.DisplayName(),
                    PropertyName = "csd" + item.JoinAlias() + ".Count",
                };
                searchItemsGroup.Columns.Add(column);
            }

            // The groups are copied into a new list before the insert, so the list returned by
            // ExplorerColumnsGroups is not changed.
            var columnGroups = columns.ToArray().ToList();
            // The search terms group becomes the second group. List.Insert at index 1 needs at
            // least one existing group and throws ArgumentOutOfRangeException otherwise.
            columnGroups.Insert(1, searchItemsGroup);

            foreach (var group in columnGroups)
            {
                e.Append(CultureInfo.InvariantCulture,$"<optgroup label=\"{HttpUtility.HtmlEncode(group.Name)}\">");

                // Options in each group are sorted ordinally by display name, so upper-case names
                // come before lower-case ones.
                foreach (var column in group.Columns.OrderBy(c => c.DisplayName, StringComparer.Ordinal))
                {
                    // Url in the URL group and HttpStatus in the HTTP Response group are left out
                    // of the options. Both group and property names are compared
                    // case-insensitively.
                    if (string.Equals(group.Name, "URL", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(column.PropertyName, "Url", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (string.Equals(group.Name, "HTTP Response", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(column.PropertyName, "HttpStatus", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    e.Append(CultureInfo.InvariantCulture,$"<option value=\"{HttpUtility.HtmlEncode(column.PropertyName)}\">{HttpUtility.HtmlEncode(column.DisplayName)}</option>");
                }

                e.Append("</optgroup>");
            }
        }

        return this.Content(e.ToString());
    }
}
