/*
 * Serves the structured data explorer. Each action resolves a website audit crawl and its database
 * session, then returns JSON or hand-built HTML fragments. Query gets its data from
 * GetQueryResults, which turns the request into query settings through GetReportQuerySettings and
 * attaches them to the results. Query then matches result headers to known columns to build the
 * header row, and BuildTableRows writes the body cells. QueryCount reuses the same query path only
 * to read the total. The remaining actions build filters, render one URL's structured data, or
 * return aggregate counts.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.StructuredData.Queries;
using Dalrotix.Core.StructuredData.Requests;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Globalization;
using System.Net;
using System.Text;
using Dalrotix.Common.Uris;

namespace Dalrotix.Core.Api.Internal;

public class StructuredDataReportController : BaseController
{
    public StructuredDataReportController()
    {
        // Tags the logger with the runtime type so that entries written by these actions carry
        // this controller's context.
        Logger = Logger.ForContext(GetType());
    }

    [HttpPost]
    public IActionResult ColumnOptions([FromBody] StructuredDataExplorerRequest columnRequest)
    {
        // The crawl is passed to ExplorerColumnsGroups, so the available column groups depend on
        // the crawl being explored.
        var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(columnRequest.WebsiteAuditCrawlId);
        var sb = new StringBuilder();

        // Each group becomes an optgroup, and its columns are sorted by display name with ordinal
        // comparison, so uppercase letters sort before lowercase: "Title" comes before "depth".
        foreach (var group in DataBuilder.ExplorerColumnsGroups<UrlResource>(ReportUrlScope.Internal, auditCrawl).ToList())
        {
            sb.Append($"<optgroup label=\"{group.Name}\">");
            foreach (var column in group.Columns.OrderBy(c => c.DisplayName, StringComparer.Ordinal))
            {
                // Skip duplicate grouped columns
                if (string.Equals(group.Name, "URL", StringComparison.Ordinal)
                    && string.Equals(column.PropertyName, "Url", StringComparison.Ordinal))
                {
                    continue;
                }

                // Like the URL check above, this match is exact and case-sensitive on both group
                // name and property name, so renaming either brings the column back into the list.
                if (string.Equals(group.Name, "HTTP Response", StringComparison.Ordinal)
                    && string.Equals(column.PropertyName, "HttpStatus", StringComparison.Ordinal))
                {
                    continue;
                }

                // The option value is the property name, which the client sends back as a column
                // selection.
                sb.Append($"<option value=\"{column.PropertyName}\">{column.DisplayName}</option>");
            }
            sb.Append("</optgroup>");
        }

        return Content(sb.ToString());
    }

    [HttpPost]
    public IActionResult Query([FromBody] StructuredDataExplorerRequest explorerRequest)
    {
        var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

        try
        {
            // Errors that the query reports in results.Error return a one-cell error table with a
            // total of 0. Exceptions, including a null result set, go to the catch below instead.
            var results = GetQueryResults(explorerRequest, auditCrawl);

            if (results.Error.IsNotNullOrEmpty())
            {
                return Json(new
                {
                    Error = results.Error,
                    Table = "<table class=\"ui celled very compact striped table data-grid\"><tr><td>"
                             + "<strong>There was an error processing your data:</strong> "
                             + $"{results.Error}</td></tr></table>",
                    Total = 0,
                    Selects = Array.Empty<string>()
                });
            }

            var columns = new List<Column>();
            // This is the catalogue used to map result headers back to columns. URL columns use
            // the "u" prefix, so their property names look like "u.Url", and that is the form sort
            // fields are compared against.
            var explorerColumns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);
            columns.AddRange(explorerColumns);

            // Only one of the object ("sdo") or property ("sdp") column sets is added, matching
            // the explorer type the query was run with.
            if (explorerRequest.ExplorerType == StructuredDataExplorerType.Object)
            {
                columns.AddRange(DataBuilder.Columns<StructuredDataObject>("sdo", ReportUrlScope.All));
            }
            else
            {
                columns.AddRange(DataBuilder.Columns<StructuredDataProperty>("sdp", ReportUrlScope.All));
            }

            var table = new StringBuilder();
            table.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

            // Counts only the headers that were actually rendered. The empty-results row uses it
            // as its colspan.
            var selectedCount = 0;
            // The last-column check below compares this header string with the column's
            // DisplayName exactly. The lookup at the next step ignores case, so the last-column
            // class applies only when the casing matches too.
            var lastColumn = results.Headers.LastOrDefault();

            // Add row column manually as it is not built with columns
            table.Append("<th class=\"collapsing\">Row</th>");
            foreach (var header in results.Headers)
            {
                // Both sides are uppercased before an ordinal comparison, so the match ignores
                // case. The first match wins, so a display name shared between URL columns and
                // object or property columns resolves to the URL column, which was added first. A
                // header with no match gets no th and is not counted.
                var column = columns.FirstOrDefault(c => string.Equals(c.DisplayName.ToUpper(), header.ToUpper(), StringComparison.Ordinal));

                if (column == null)
                {
                    continue;
                }

                // A property name such as "u.Url" becomes the CSS class "u_Url".
                var propertyName = column.PropertyName.Replace(".", "_");
                var isLast = string.Equals(lastColumn, column.DisplayName, StringComparison.Ordinal);

                // The branches are checked in order. The u.Url column always gets the fixed-width
                // first-column style, even when it is the last header. A last column whose name
                // ends in "Url" gets both the url and last-column classes.
                if (string.Equals(column.PropertyName, "u.Url", StringComparison.Ordinal))
                {
                    table.Append($"<th class=\"first-column url url-column {propertyName}\" width=\"500\">");
                }
                else if (isLast && column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                {
                    table.Append($"<th class=\"url url-column {propertyName} last-column\">");
                }
                else if (isLast)
                {
                    table.Append($"<th class=\"{propertyName} last-column\">");
                }
                else if (column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                {
                    table.Append($"<th class=\"url url-column {propertyName}\">");
                }
                else
                {
                    // This tag is left open so that a data-html popup attribute can be added for
                    // URL Rank columns before it is closed.
                    table.Append($"<th class=\"{propertyName}\"");
                    if (column.DisplayName.Contains("URL Rank"))
                    {
                        table.Append(" data-html=\"" + column.DisplayName
                            + " - <a href='#' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\""
                            + " data-variation=\"small\"");
                    }
                    table.Append('>');
                }

                selectedCount++;

                // Defaults for an unsorted column: a grey icon, and clicking the header asks for
                // descending order.
                var icon = "<i class=\"grey sort icon\"></i>";
                var direction = "Desc";
                SortOperator? currentSort = null;
                var currentSortClass = string.Empty;
                var currentSortClassDescending = string.Empty;

                // The current sort is found by exact property name. If the column is ascending,
                // the header link switches to Desc and the "Sort Ascending" menu item is marked
                // selected. If it is descending, the link switches to Asc.
                if (explorerRequest.Sort.HasItems())
                {
                    var sort = explorerRequest.Sort.FirstOrDefault(s => string.Equals(s.Field, column.PropertyName, StringComparison.Ordinal));

                    if (sort != null)
                    {
                        currentSort = sort.Operator;

                        if (sort.Operator == SortOperator.Asc)
                        {
                            currentSortClass = "selected";
                            icon = "<i class=\"black sort ascending icon\"></i>";
                            direction = "Desc";
                        }
                        else
                        {
                            currentSortClassDescending = "selected";
                            icon = "<i class=\"black sort descending icon\"></i>";
                            direction = "Asc";
                        }
                    }
                }

                var friendlyName = header;

                table.Append($"<a class=\"sort\" data-direction=\"{direction}\" data-field=\"{column.PropertyName}\" title=\"{column.DisplayName}\">{friendlyName} {icon}</a>");
                table.Append("<div class=\"ui dropdown right icon item sort\">");
                table.Append("<i class=\"ellipsis vertical icon\"></i>");
                table.Append("<div class=\"menu\">");

                // The menu icon style depends on the column's CLR type: alphabet for string,
                // content for bool, numeric for every other type.
                if (column.Type == typeof(string))
                {
                    table.Append($"<a class=\"item sort {currentSortClass}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                    table.Append($"<a class=\"item sort {currentSortClassDescending}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                }
                else if (column.Type == typeof(bool))
                {
                    table.Append($"<a class=\"item sort {currentSortClass}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                    table.Append($"<a class=\"item sort {currentSortClassDescending}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                }
                else
                {
                    table.Append($"<a class=\"item sort {currentSortClass}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                    table.Append($"<a class=\"item sort {currentSortClassDescending}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                }

                // "Clear Sort" appears only on the column that is currently sorted, and it sends
                // an empty direction.
                if (currentSort != null)
                {
                    table.Append($"<a class=\"item sort\" data-direction=\"\" data-field=\"{column.PropertyName}\"><i class=\"remove icon\"></i> Clear Sort</a>");
                }

                table.Append("</div>");
                table.Append("</th>");
            }

            table.Append("</tr></thead><tbody>");

            // When the query returns no rows, a single "No URLs found." row spans the counted
            // header columns.
            if (results.Items.HasItems())
            {
                BuildTableRows(results, table, explorerRequest);
            }
            else
            {
                table.Append("<tr>");
                table.Append(CultureInfo.InvariantCulture, $"<td colspan=\"{selectedCount}\">");
                table.Append("No URLs found.");
                table.Append("</td>");
                table.Append("</tr>");
            }

            table.Append("</tbody></table>");

            // Selects lists the property names of the columns in the query settings, which
            // GetQueryResults attached to the results.
            return Json(new
            {
                Table = table.ToString(),
                results.Total,
                Selects = results.Settings.Columns.Select(c => c.PropertyName)
            });
        }
        catch (Exception ex)
        {
            // Any exception is logged together with the crawl id. The response keeps the same JSON
            // shape with an empty table.
            Logger.Error(ex, "Error whilst building structured data explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);
            return Json(new { Table = string.Empty, Total = 0, Selects = Array.Empty<string>() });
        }
    }

    /// <summary>
    /// Each item is expected to be a dictionary of column name to value, and cells are written in
    /// the dictionary's key order. Id, UrlHash and AutoEntityId are never shown as cells. Several
    /// keys get special rendering, and every other value becomes HTML-encoded text cut to 100
    /// characters.
    /// </summary>
    internal static void BuildTableRows(StructuredDataQueryResults results, StringBuilder table, StructuredDataExplorerRequest explorerRequest)
    {
        // Both lookups are keyed by ErrorType member name and are built once per call. One holds
        // the numeric code and the other the description attribute.
        var errorTypeDict = new Dictionary<string, int>(StringComparer.Ordinal);
        var errorTypeDescDict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var errorType in Enum.GetValues<Analysers.StructuredData.Validation.ErrorType>())
        {
            var key = errorType.ToString();
            errorTypeDescDict.Add(key, errorType.DescriptionAttr());
            errorTypeDict.Add(key, (int)errorType);
        }

        foreach (var item in results.Items)
        {
            try
            {
                // Items that are not dictionaries are skipped without producing a row.
                if (item is not IDictionary<string, object> o)
                {
                    continue;
                }

                // RowNumber, Url and Id must be present. If any is missing, the lookup throws and
                // the row-level catch drops the row before its tr is written.
                var count = o["RowNumber"].ToString();
                var url = o["Url"].ToString() ?? string.Empty;
                UriHelper.TryCreate(url);
                var id = Convert.ToInt32(o["Id"], CultureInfo.InvariantCulture);

                // Applies only to the object explorer: true when AutoEntityId is exactly "Yes".
                // The EntityId cell then shows "Not Found" instead of its value.
                var isNotIn = false;
                if (explorerRequest.ExplorerType == StructuredDataExplorerType.Object
                    && o.TryGetValue("AutoEntityId", out var autoEntityIdValue))
                {
                    isNotIn = string.Equals(autoEntityIdValue.ToString(), "Yes", StringComparison.Ordinal);
                }

                // data-id carries the row's Id. ng-non-bindable tells AngularJS not to compile or
                // interpolate the row's contents.
                table.Append($"<tr ng-non-bindable data-id=\"{id}\">");
                foreach (var key in o.Keys)
                {
                    // A cell that throws is skipped, which leaves that row one cell short.
                    try
                    {
                        if (string.Equals(key, "Id", StringComparison.Ordinal)
                            || string.Equals(key, "UrlHash", StringComparison.Ordinal)
                            || string.Equals(key, "AutoEntityId", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Null values become empty strings here, so the checks below never see
                        // null.
                        var value = o[key]?.ToString() ?? string.Empty;

                        if (string.Equals(key, "RowNumber", StringComparison.Ordinal))
                        {
                            table.Append($"<td class=\"collapsing\">{count}</td>");
                            continue;
                        }

                        if (string.Equals(key, "Url", StringComparison.Ordinal))
                        {
                            table.Append("<td ng-non-bindable class=\"first-column url url-column\" width=\"500\">");
                            table.Append("<div class=\"contain\">");
                            table.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");

                            // The Structured Data view button is left out when the request is a
                            // NotIn query.
                            if (!explorerRequest.NotIn)
                            {
                                table.Append("<a class=\"structured-data-view\"><span class=\"ui blue horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Structured Data</span></a>");
                            }

                            // The title attribute always holds the full URL. The visible text is
                            // cut to the first 100 characters followed by "...", so a
                            // 150-character URL shows only its first 100.
                            table.Append("<span class=\"row-url\" title=\"" + EncodeUrl(url) + "\">");

                            if (url.Length < 100)
                            {
                                table.Append(EncodeUrl(url));
                            }
                            else
                            {
                                table.Append(EncodeUrl(url.Substring(0, 100)));
                                table.Append("...");
                            }

                            table.Append("</span>");

                            table.Append("</div>");
                            table.Append("</td>");
                            continue;
                        }

                        if (string.Equals(key, "Name", StringComparison.Ordinal))
                        {
                            // A Name is linked to its schema.org page only when SchemaRepository
                            // knows it as a property. Otherwise it is shown as plain encoded text.
                            if (SchemaRepository.GetProperty(value) != null)
                            {
                                table.Append($"<td><a class=\"external-link\" data-link-url=\"https://schema.org/{WebUtility.HtmlEncode(value)}\">{WebUtility.HtmlEncode(value)}</a></td>");
                                continue;
                            }

                            table.Append($"<td>{WebUtility.HtmlEncode(value)}</td>");
                            continue;
                        }

                        if (string.Equals(key, "EntityId", StringComparison.Ordinal))
                        {
                            if (isNotIn)
                            {
                                table.Append("<td>Not Found</td>");
                            }
                            else
                            {
                                table.Append($"<td>{WebUtility.HtmlEncode(value)}</td>");
                            }

                            continue;
                        }

                        if (string.Equals(key, "Format", StringComparison.Ordinal))
                        {
                            // Any format starting with "Json", in any case, is shown as "JSON-LD".
                            // For example, "json" and "JsonLd" both display as JSON-LD.
                            if (value.StartsWith("Json", StringComparison.OrdinalIgnoreCase))
                            {
                                table.Append($"<td>JSON-LD</td>");
                            }
                            else
                            {
                                table.Append($"<td>{WebUtility.HtmlEncode(value)}</td>");
                            }

                            continue;
                        }

                        if (string.Equals(key, "Error", StringComparison.Ordinal))
                        {
                            // Spaces are removed so the value matches an ErrorType member name.
                            // Known codes below 200 link to the schema validation help, and codes
                            // of 200 or more link to the Google search features help, with the
                            // code as the anchor. An empty value shows "None". Any other unknown
                            // value falls through to the generic cell.
                            var niceValue = value.Replace(" ", string.Empty);
                            if (errorTypeDict.TryGetValue(niceValue, out int errorCode))
                            {
                                if (errorCode < 200)
                                {
                                    table.Append(CultureInfo.InvariantCulture, $"<td><i class=\"html5 icon\"></i> <a class=\"external-link\" data-link-url=\"https://docs.example/documentation/structured-data/schema-validation/?utm_source=app&utm_medium=help#{errorCode}\">{errorTypeDescDict[niceValue]}</a></td>");
                                }
                                else
                                {
                                    table.Append(CultureInfo.InvariantCulture, $"<td><i class=\"google icon\"></i> <a class=\"external-link\" data-link-url=\"https://docs.example/documentation/structured-data/google-search-features-validation/?utm_source=app&utm_medium=help#{errorCode}\">{errorTypeDescDict[niceValue]}</a></td>");
                                }

                                continue;
                            }

                            if (value.IsNullOrEmpty())
                            {
                                table.Append("<td>None</td>");
                                continue;
                            }
                        }

                        if (string.Equals(key, "SchemaType", StringComparison.Ordinal))
                        {
                            // A value can hold several types separated by '/'. Spaces are removed
                            // and empty parts dropped, so "Product / Offer" becomes Product and
                            // Offer. Each type known to SchemaRepository as a class is linked, and
                            // the trailing '/' is trimmed after joining.
                            var splitTypes = value.Replace(" ", string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
                            var combined = new StringBuilder();
                            foreach (var t in splitTypes)
                            {
                                if (SchemaRepository.GetClass(t) != null)
                                {
                                    combined.Append($"<a class=\"external-link\" data-link-url=\"https://schema.org/{WebUtility.HtmlEncode(t)}\">{WebUtility.HtmlEncode(t)}</a>/");
                                }
                                else
                                {
                                    combined.Append($"{WebUtility.HtmlEncode(t)}/");
                                }
                            }

                            // The combined text is empty only when no parts were found, for
                            // example "" or "/". In that case the raw value is shown encoded.
                            if (combined.Length > 0)
                            {
                                table.Append("<td>");
                                table.Append(combined.ToString().TrimEnd('/'));
                                table.Append("</td>");
                                continue;
                            }

                            table.Append($"<td>{WebUtility.HtmlEncode(value)}</td>");
                            continue;
                        }

                        if (string.Equals(key, "GoogleSearchFeature", StringComparison.Ordinal))
                        {
                            // "None" falls through to the generic cell. Any other feature links to
                            // its documentation URL. In the property explorer, the lowercased Name
                            // is added to the URL as an anchor.
                            if (!string.Equals(value, "None", StringComparison.Ordinal))
                            {
                                var docUrl = StructuredDataTabBuilder.GoogleDocumentationUrl(value);
                                if (explorerRequest.ExplorerType == StructuredDataExplorerType.Property
                                    && o.TryGetValue("Name", out var name))
                                {
                                    docUrl += "#" + name.ToString().ToLower();
                                }

                                table.Append($"<td><a class=\"external-link\" data-link-url=\"{WebUtility.HtmlEncode(docUrl)}\">{WebUtility.HtmlEncode(value)}</a></td>");
                                continue;
                            }
                        }

                        // Generic cell: values of 100 characters or more are cut to their first
                        // 100 characters and followed by "...".
                        table.Append("<td>");
                        if (value.Length < 100)
                        {
                            table.Append(WebUtility.HtmlEncode(value));
                        }
                        else
                        {
                            table.Append(WebUtility.HtmlEncode(value.Substring(0, 100)));
                            table.Append("...");
                        }
                        table.Append("</td>");
                    }
                    catch
                    {
                        // Ignored
                    }
                }

                table.Append("</tr>");
            }
            catch
            {
                // Ignored
            }
        }
    }

    /// <summary>
    /// Encodes the URL as HTML and also replaces curly braces with numeric entities, so no literal
    /// braces reach the markup.
    /// </summary>
    private static string EncodeUrl(string url)
    {
        return WebUtility.HtmlEncode(url).Replace("{", "&#123;").Replace("}", "&#125;");
    }

    [HttpPost]
    public IActionResult CreateQueryBuilderFilters([FromBody] StructuredDataExplorerRequest explorerRequest)
    {
        try
        {
            // The returned crawl is not used. The call is made only for its effect of selecting
            // the crawl's session. Any failure lands in the catch, and the action returns JSON
            // false.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            // The filters depend only on the explorer type.
            var filters = StructuredDataQueryBuilderFilters.Build(explorerRequest.ExplorerType);
            return Json(filters);
        }
        catch
        {
            // Ignored
        }

        return Json(false);
    }

    [HttpPost]
    public IActionResult QueryCount([FromBody] StructuredDataExplorerRequest explorerRequest)
    {
        var count = 0;

        try
        {
            // A one-row page keeps the query small, while results.Total still carries the full
            // match count.
            explorerRequest.PageIndex = 1;
            explorerRequest.PageSize = 1;
            var auditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var results = GetQueryResults(explorerRequest, auditCrawl);

            // The count stays 0 when the query reports an error or throws, so the client sees the
            // same value as for zero matches.
            if (results.Error.IsNullOrEmpty())
            {
                count = results.Total;
            }
        }
        catch
        {
            // Ignored
        }

        return Json(new { Count = count });
    }

    internal StructuredDataQueryResults GetQueryResults(StructuredDataExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
    {
        // The session lease is released when this method returns, through the using declaration.
        using var processDatabaseSessionLease = ProcessDatabaseSessionCache.AcquireScoped(websiteAuditCrawl, Logger);
        var processDatabaseSession = processDatabaseSessionLease.Session;
        var reportQuerySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl);
        var results = processDatabaseSession.Query(new StructuredDataQuery(reportQuerySettings, explorerRequest.PageNumber, explorerRequest.PageSize));

        // The settings are attached so that Query can read the selected columns. A null result is
        // returned unchanged, and Query then throws when it reads Error.
        if (results != null)
        {
            results.Settings = reportQuerySettings;
        }

        return results;
    }

    /// <summary>
    /// Applies the rule (when present), the predicates, the sorts, Distinct, NotIn and the named
    /// columns, in that order. If the request has no sort, a u.Url ascending sort is written back
    /// into explorerRequest.Sort. Query reads that sort afterwards, so the URL header shows as
    /// sorted ascending.
    /// </summary>
    public static StructuredDataQuerySettings GetReportQuerySettings(StructuredDataExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
    {
        var notIn = explorerRequest.NotIn;

        var reportQuerySettings = new StructuredDataQuerySettings(websiteAuditCrawl, explorerRequest.ExplorerType, notIn);
        if (explorerRequest.Rule != null)
        {
            reportQuerySettings.AddRule(explorerRequest.Rule);
        }
        reportQuerySettings.AddPredicates(explorerRequest.Predicates);

        if (!explorerRequest.Sort.HasItems())
        {
            explorerRequest.Sort = new List<Sort>
            {
                new Sort { Field = "u.Url", Operator = SortOperator.Asc }
            };
        }

        reportQuerySettings.AddSorts(explorerRequest.Sort);
        reportQuerySettings.Distinct = explorerRequest.Distinct;
        reportQuerySettings.NotIn = explorerRequest.NotIn;
        reportQuerySettings.AddColumnsByName(explorerRequest.Columns);
        return reportQuerySettings;
    }

    [HttpPost]
    public IActionResult GetUrlStructuredData([FromBody] StructuredDataUrlRequest structuredDataUrlRequest)
    {
        GetWebsiteAuditCrawlAndCreateDatabaseSession(structuredDataUrlRequest.WebsiteAuditCrawlId);

        // Loads the structured data items stored for the requested URL hash. A null or empty
        // result returns empty HTML.
        var items = ProcessDatabaseSession.Query(new GetUrlStructuredDataQuery(structuredDataUrlRequest.UrlHash));
        if (items == null || items.Count == 0)
        {
            return HtmlResult(string.Empty);
        }

        // The analyzer is created with breadcrumb collection turned on.
        var analyzer = new StructuredDataAnalyzer(Logger, new StructuredDataAnalyzerOptions { CollectBreadcrumbs = true });

        var graphBuilder = new StructuredDataGraphBuilder();
        // The items are first built into a graph, and that graph is what the analyzer combines and
        // what is rendered as HTML tabs.
        var calculated = graphBuilder.Build(items);

        var analysisResults = analyzer.BuildAndCombine(calculated, true, true);
        return HtmlResult(StructuredDataTabBuilder.Build(analysisResults));
    }

    [HttpGet]
    public IActionResult Errors()
    {
        // The crawl id is read from the query string and converted with ToInt. The error-count
        // query then runs through the shared helper.
        var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId").ToInt();
        return GetWebsiteAuditCrawlRequestQueryAsync(websiteAuditCrawlId, new FetchStructuredDataErrorsCountsQuery());
    }

    [HttpGet]
    public IActionResult GoogleTypes()
    {
        var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId").ToInt();
        return GetWebsiteAuditCrawlRequestQueryAsync(websiteAuditCrawlId, new FetchGoogleTypesAggregateQuery());
    }

    [HttpGet]
    public IActionResult SchemaTypes()
    {
        var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId").ToInt();
        // Unlike Errors and GoogleTypes, this action queries the session directly so that it can
        // post-process the items.
        GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);
        var items = ProcessDatabaseSession.Query(new FetchSchemaTypesAggregateQuery());

        // Items that arrive without a SchemaTypes list get one by splitting SchemaType on '/'
        // after removing spaces, the same way the table cells do. Items that already have a list
        // are left unchanged.
        foreach (var item in items)
        {
            if (item.SchemaTypes == null)
            {
                item.SchemaTypes = item.SchemaType.Replace(" ", string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        return Json(items);
    }
}
