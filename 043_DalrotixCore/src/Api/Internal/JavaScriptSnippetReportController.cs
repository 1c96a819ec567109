/*
 * Serves internal POST endpoints that report values pulled from pages by JavaScript snippets
 * during a website audit crawl. Each action first loads the crawl and opens its database session
 * through GetWebsiteAuditCrawlAndCreateDatabaseSession, then queries ProcessDatabaseSession.
 * UrlData groups raw snippet rows by URL and returns them as JSON. Query, QueryCount,
 * ColumnOptions and CreateQueryBuilderFilters drive an explorer grid. GetMatchedSnippets links the
 * aggregated snippet summaries to the crawl's configured extraction snippets by key hash, and a
 * summary's position in that list gives the "jsN" column prefix that Query, ColumnOptions and
 * GetReportQuerySettings must all agree on. Most actions catch exceptions and return an empty or
 * zero result instead of an error status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.JavaScriptSnippets.Queries;
using Dalrotix.Core.JavaScriptSnippets.Requests;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Controller whose actions each take a request naming a crawl; the crawl lookup also opens the
/// session that ProcessDatabaseSession queries.
/// </summary>
public sealed class JavaScriptSnippetReportController : BaseController
{
    public JavaScriptSnippetReportController()
    {
        // Replaces Logger with one that carries this controller's type as context, so the error
        // entries written below can be traced to it.
        Logger = Logger.ForContext(GetType());
    }
    
    /// <summary>
    /// Returns a JSON list with one entry per URL: Id is the full URL, Url is the display text, and
    /// Snippets maps a snippet or column name to a ColumnValue. The list is empty when the crawl is
    /// missing, no snippets are configured, no rows come back, or any exception is thrown.
    /// </summary>
    [HttpPost]
    public IActionResult UrlData([FromBody] WebsiteAuditCrawlRequest request)
    {
        try
        {
            // A null crawl ends the request with an empty list before any snippet settings are
            // read.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            if (websiteAuditCrawl == null)
                return Json(new List<object>());

            var snippetItems = websiteAuditCrawl.Settings.JavaScriptSnippetItems;
            if (snippetItems == null || snippetItems.Count == 0)
                return Json(new List<object>());

            // Only include extraction type snippets
            var hashToItem = new Dictionary<int, JavaScriptSnippetItem>();
            foreach (var item in snippetItems)
            {
                // GenerateKeyHash runs for every item before GetKeyHash is read, and for
                // non-extraction items too. If two extraction items share a hash, the later one
                // replaces the earlier one in hashToItem.
                item.GenerateKeyHash();
                if (item.SnippetType == JavaScriptSnippetType.Extraction)
                    hashToItem[item.GetKeyHash()] = item;
            }

            // Each row carries the KeyHash, Url, Value, SerializedValues and Error fields that the
            // loop below reads. A null or empty result gives an empty list.
            var rows = ProcessDatabaseSession.Query(new JavaScriptSnippetUrlDataQuery(500));
            if (rows == null || rows.Count == 0)
                return Json(new List<object>());

            // Group by URL, with each snippet's values keyed by snippet name
            // Parse JSON arrays for multi-column snippets
            var urlMap = new Dictionary<string, Dictionary<string, ColumnValue>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // Rows whose hash matches no extraction item in the crawl settings are dropped, so
                // exclusion snippet data never reaches the response.
                if (!hashToItem.TryGetValue(row.KeyHash, out var item))
                    continue;

                if (!urlMap.TryGetValue(row.Url, out var snippetValues))
                {
                    snippetValues = new Dictionary<string, ColumnValue>(StringComparer.OrdinalIgnoreCase);
                    urlMap[row.Url] = snippetValues;
                }

                // A non-empty Error marks the value as an error. In the multi-column path the flag
                // is copied to every parsed value, but the stored text stays the parsed value, not
                // the error message.
                bool hasError = !string.IsNullOrEmpty(row.Error);

                // Multi-column snippets: parse serialized JSON array into individual snippet names
                if (item.ColumnNames is { Count: > 0 } && !string.IsNullOrEmpty(row.SerializedValues))
                {
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<string[]>(row.SerializedValues);
                        if (parsed != null)
                        {
                            // Names and values are paired by index up to the shorter of the two.
                            // With three column names and ["a","b"], only the first two columns
                            // are set and the third is absent. Extra array values beyond the names
                            // are ignored.
                            for (int i = 0; i < item.ColumnNames.Count && i < parsed.Length; i++)
                            {
                                // A null element in the JSON array is stored as an empty string
                                // rather than null.
                                snippetValues[item.ColumnNames[i]] = new ColumnValue { Value = parsed[i] ?? string.Empty, IsError = hasError };
                            }
                        }
                    }
                    catch
                    {
                        // Fallback: use the primary value/error under the snippet name
                        snippetValues[item.Name] = new ColumnValue { Value = hasError ? row.Error : row.Value?.ToString() ?? string.Empty, IsError = hasError };
                    }
                    // After a multi-column row is handled, whether it parsed or fell back, the
                    // single-value path below is skipped. The primary Value is used only when
                    // parsing fails.
                    continue;
                }

                // The ?? binds tighter than ?:, so an error row shows its Error text and a row
                // with no error and a null Value shows an empty string.
                var value = hasError ? row.Error : row.Value?.ToString() ?? string.Empty;
                // A multi-column snippet with no serialized values stores its single value under
                // its first column name, not under the snippet name.
                var columnName = item.ColumnNames is { Count: > 0 } ? item.ColumnNames[0] : item.Name;
                // When several rows share a URL and column, the last row read wins.
                snippetValues[columnName] = new ColumnValue { Value = value, IsError = hasError };
            }

            // Build response rows
            var data = new List<object>();
            foreach (var kvp in urlMap)
            {
                var urlText = kvp.Key;
                // Only the display Url is cut. A 150-character URL shows its first 100 characters,
                // while Id keeps all 150 so the client can still tell rows apart.
                data.Add(new
                {
                    Id = urlText,
                    Url = urlText.Length > 100 ? urlText[..100] : urlText,
                    Snippets = kvp.Value
                });
            }

            return Json(data);
        }
        catch (Exception ex)
        {
            // The crawl id goes into the log so a failed report can be matched to its crawl. The
            // caller still receives an empty list.
            Logger.Error(ex, "Error whilst building JavaScript Snippet report data for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", request.WebsiteAuditCrawlId);
            return Json(new List<object>());
        }
    }

    /// <summary>
    /// Builds the explorer grid as an HTML string and returns it with the total row count and the
    /// property names of the query's columns. Loading the crawl happens before the try, so a
    /// failure there is not handled by the catch below.
    /// </summary>
    [HttpPost]
    public IActionResult Query([FromBody] JavaScriptSnippetExplorerRequest explorerRequest)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

        try
        {
            // With no matched extraction snippets, a one-cell "No data was extracted" table is
            // returned with total 0.
            var snippetSummaries = GetMatchedSnippets(websiteAuditCrawl);
            if (snippetSummaries.Count == 0)
            {
                return Json(new
                {
                    html = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>No data was extracted</strong></td></tr></table>",
                    total = 0,
                    cols = Array.Empty<string>()
                });
            }

            // A query error is shown inside the table with its message HTML-encoded. The raw
            // message is also returned in the error field.
            var snippetQueryResult = GetQueryResults(snippetSummaries, explorerRequest, websiteAuditCrawl);
            if (snippetQueryResult.Error.IsNotNullOrEmpty())
            {
                return Json(new
                {
                    error = snippetQueryResult.Error,
                    html = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " + HttpUtility.HtmlEncode(snippetQueryResult.Error) + "</td></tr></table>",
                    total = 0,
                    cols = Array.Empty<string>()
                });
            }

            // snippetColumns is a lookup list that maps each header text in the result back to a
            // property name and type. It holds all URL columns under the "u" prefix, then Row
            // Number, then the snippet columns.
            var snippetColumns = new List<Column>();

            var columns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);
            snippetColumns.AddRange(columns);
            snippetColumns.Add(new Column
            {
                DisplayName = "Row Number",
                PropertyName = "u.RowNumber",
                Type = typeof(int)
            });

            var table = new StringBuilder();
            table.Append("<table class=\"ui celled very compact striped table data-grid\">");
            table.Append("<thead><tr>");

            var rowCount = 0;

            // The last header's text decides which header cell gets the last-column class. It is
            // compared by display name further down.
            var lastHeaderHeading = snippetQueryResult.Headers.LastOrDefault();
            var colIdx = 0;
            foreach (var snippetSummary in snippetSummaries)
            {
                // One column type is worked out per snippet and shared by all of that snippet's
                // sub-columns.
                var type = QueryBuilder.JavaScriptSnippetQueryBuilderFilters.GetColumnType(snippetSummary);
                // The index rises before it is used, so the first snippet is js1. A second snippet
                // with three column names gives js2.column0 to js2.column2. This numbering must
                // match GetReportQuerySettings and ColumnOptions, which walk the same
                // GetMatchedSnippets order.
                colIdx++;
                if (snippetSummary.ColumnNames is { Count: > 0 })
                {
                    for (var i = 0; i < snippetSummary.ColumnNames.Count; i++)
                    {
                        snippetColumns.Add(new Column
                        {
                            DisplayName = snippetSummary.ColumnNames[i],
                            PropertyName = $"js{colIdx}.column{i}",
                            Type = type
                        });
                    }
                }
                else
                {
                    snippetColumns.Add(new Column
                    {
                        DisplayName = snippetSummary.ColumnHeader,
                        PropertyName = $"js{colIdx}.value",
                        Type = type
                    });
                }
            }

            // The Row header is always written first and is not counted in rowCount.
            table.Append("<th class=\"collapsing\">Row</th>");

            foreach (var header in snippetQueryResult.Headers)
            {
                // Headers are matched to columns case-insensitively by upper-casing both sides,
                // and the first match wins. A URL column and a snippet column with the same
                // display name therefore resolve to the URL column. Headers that match no column
                // produce no header cell.
                var column = snippetColumns.FirstOrDefault(c => c.DisplayName.ToUpper().Equals(header.ToUpper(), StringComparison.Ordinal));
                if (column != null)
                {
                    // The CSS class comes from the property name, so "js1.value" becomes
                    // "js1_value".
                    var className = column.PropertyName.Replace(".", "_");
                    var isLastColumn = string.Equals(lastHeaderHeading, column.DisplayName, StringComparison.Ordinal);

                    // The checks run in order. The u.Url column always gets the first-column
                    // layout, even when it is also the last header.
                    if (string.Equals(column.PropertyName, "u.Url", StringComparison.Ordinal))
                    {
                        table.Append($"<th class=\"first-column url url-column {className}\" width=\"500\">");
                    }
                    else if (isLastColumn && column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                    {
                        table.Append($"<th class=\"url url-column {className} last-column\">");
                    }
                    else if (isLastColumn)
                    {
                        table.Append($"<th class=\"{className} last-column\">");
                    }
                    else if (column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                    {
                        table.Append($"<th class=\"url url-column {className}\">");
                    }
                    else
                    {
                        table.Append($"<th class=\"{className}\">");
                    }

                    // rowCount counts the header cells written here. It later serves as the
                    // colspan of the empty-results message.
                    rowCount++;

                    // show sorting icon
                    string icon = "<i class=\"grey sort icon\"></i>";
                    // data-direction holds the direction to request on the next click. An unsorted
                    // column asks for Desc, an ascending column asks for Desc, and a descending
                    // column asks for Asc.
                    string sortOrder = "Desc";
                    SortOperator? sortOperator = null;
                    string ascSelect = string.Empty;
                    string descSelect = string.Empty;

                    if (explorerRequest.Sort.HasItems())
                    {
                        // Only the first sort entry whose Field equals this exact property name is
                        // shown as active.
                        var sort = explorerRequest.Sort.FirstOrDefault(s => string.Equals(s.Field, column.PropertyName, StringComparison.Ordinal));
                        if (sort != null)
                        {
                            // Any operator other than Asc is shown as descending.
                            sortOperator = sort.Operator;
                            if (sortOperator == SortOperator.Asc)
                            {
                                ascSelect = "selected";
                                icon = "<i class=\"black sort ascending icon\"></i>";
                                sortOrder = "Desc";
                            }
                            else
                            {
                                descSelect = "selected";
                                icon = "<i class=\"black sort descending icon\"></i>";
                                sortOrder = "Asc";
                            }
                        }
                    }

                    var title = HttpUtility.HtmlEncode(header);

                    table.Append($"<a class=\"sort\" data-direction=\"{sortOrder}\" data-field=\"{column.PropertyName}\" title=\"{HttpUtility.HtmlEncode(column.DisplayName)}\">{title} {icon}</a>");
                    table.Append("<div class=\"ui dropdown right icon item sort\">");
                    table.Append("<i class=\"ellipsis vertical icon\"></i>");
                    table.Append("<div class=\"menu\">");
                    table.Append($"<a class=\"item sort {ascSelect}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                    table.Append($"<a class=\"item sort {descSelect}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                    // Clear Sort appears only for the column that is currently sorted. It sends an
                    // empty direction.
                    if (sortOperator.HasValue)
                        table.Append($"<a class=\"item sort\" data-direction=\"\" data-field=\"{column.PropertyName}\"><i class=\"remove icon\"></i> Clear Sort</a>");
                    table.Append("</div>");
                    table.Append("</div>");

                    table.Append("</th>");
                }
            }

            table.Append("</tr></thead>");
            table.Append("<tbody>");

            if (snippetQueryResult.Items.HasItems())
            {
                // Body rows are written from the result dictionaries, not from snippetColumns.
                BuildTableRows(snippetSummaries, snippetQueryResult, table);
            }
            else
            {
                table.Append("<tr>");
                // With no items, one cell spans the counted header cells. For example, four
                // matched headers give colspan="4", though the extra Row header makes the row one
                // cell wider.
                table.Append(CultureInfo.InvariantCulture, $"<td colspan=\"{rowCount}\">");
                table.Append("No JavaScript Snippet results found.");
                table.Append("</td>");
                table.Append("</tr>");
            }

            table.Append("</tbody>");
            table.Append("</table>");

            // cols is read from the settings that GetQueryResults attached to the result, so it
            // lists the columns the query actually used.
            return Json(new
            {
                html = table.ToString(),
                total = snippetQueryResult.Total,
                cols = snippetQueryResult.Settings.Columns.Select(c => c.PropertyName)
            });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error whilst building JavaScript Snippet explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);
            // Any exception after the crawl loads ends in empty html and a zero total, without the
            // error field.
            return Json(new { html = string.Empty, total = 0, cols = Array.Empty<string>() });
        }
    }

    /// <summary>
    /// One snippet cell in UrlData's JSON: the text to show and whether it came from the row's
    /// Error.
    /// </summary>
    private sealed class ColumnValue
    {
        public string Value { get; set; }
        public bool IsError { get; set; }
    }

    /// <summary>
    /// Writes one table row per result item that is a string-keyed dictionary with a non-null Url
    /// and an integer Id. Cells follow the dictionary's key order. An exception inside a cell or a
    /// row is swallowed, and processing moves on.
    /// </summary>
    static void BuildTableRows(List<JavaScriptSnippetSummary> snippets, JavaScriptSnippetQueryResults results, StringBuilder table)
    {
        foreach (var resultItem in results.Items)
        {
            try
            {
                if (resultItem is not IDictionary<string, object> itemRow) continue;

                // A missing or null RowNumber becomes an empty string, so its cell renders blank.
                var rowNumber = itemRow.TryGetValue("RowNumber", out var rnObj) ? rnObj?.ToString() : null;
                rowNumber ??= string.Empty;

                if (!itemRow.TryGetValue("Url", out var urlObj) || urlObj == null)
                    continue;

                // The URL is HTML-encoded, and then braces are turned into numeric character
                // references, so "/a{b}" becomes "/a&#123;b&#125;". Together with the
                // ng-non-bindable attribute on the row, this keeps braces from being treated as
                // template bindings.
                var rowUrl = HttpUtility.HtmlEncode(urlObj.ToString())?.Replace("{", "&#123;").Replace("}", "&#125;") ?? string.Empty;
                _ = UriHelper.TryCreate(rowUrl);

                // Id must parse as an invariant-culture integer. "42" passes, while "4.2" or a
                // GUID causes the whole row to be skipped.
                if (!itemRow.TryGetValue("Id", out var idObj) || idObj == null ||
                    !int.TryParse(idObj.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    continue;

                table.Append(CultureInfo.InvariantCulture, $"<tr ng-non-bindable data-id=\"{id}\">");

                foreach (var key in itemRow.Keys)
                {
                    try
                    {
                        // Id and UrlHash are never shown as cells. Id is written to data-id
                        // instead.
                        if (key.Equals("Id", StringComparison.OrdinalIgnoreCase) || key.Equals("UrlHash", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // A null value becomes the "Not Set" marker and is rendered as "Not Found"
                        // below. A real value that is literally "Not Set" renders the same way.
                        var value = itemRow[key]?.ToString() ?? "Not Set";

                        // RowNumber is matched without regard to case, but the Url key below is
                        // matched case-sensitively, so a key "url" would render as an ordinary
                        // cell.
                        if (key.Equals("RowNumber", StringComparison.OrdinalIgnoreCase))
                        {
                            table.Append($"<td class=\"collapsing\">{rowNumber}</td>");
                            continue;
                        }

                        if (key.Equals("Url", StringComparison.Ordinal))
                        {
                            table.Append("<td ng-non-bindable class=\"first-column url url-column\" width=\"500\">");
                            table.Append("<div class=\"contain\">");
                            table.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");
                            table.Append($"<span class=\"row-url\" title=\"{rowUrl}\">");
                            // The cell shows at most the first 100 characters of the encoded URL.
                            // The full encoded URL stays in the title attribute.
                            if (rowUrl.Length < 100)
                                table.Append(rowUrl);
                            else
                                table.Append(rowUrl.AsSpan(0, 100));
                            table.Append("</span>");
                            table.Append("</div>");
                            table.Append("</td>");
                            continue;
                        }

                        if (string.Equals(value, "Not Set", StringComparison.Ordinal))
                        {
                            table.Append("<td>Not Found</td>");
                            continue;
                        }

                        var encoded = HttpUtility.HtmlEncode(value);
                        // The cut to 60 characters happens after encoding, so it can split an
                        // entity such as &amp; partway through.
                        if (encoded.Length > 60)
                            table.Append($"<td>{encoded.AsSpan(0, 60)}</td>");
                        else
                            table.Append($"<td>{encoded}</td>");
                    }
                    catch
                    {
                        // Ignore
                    }
                }

                table.Append("</tr>");
            }
            catch
            {
                // Ignore
            }
        }
    }
    
    /// <summary>
    /// Returns the query-builder filter definitions for the requested columns, or false if anything
    /// throws.
    /// </summary>
    [HttpPost]
    public IActionResult CreateQueryBuilderFilters([FromBody] JavaScriptSnippetExplorerRequest explorerRequest)
    {
        try
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            // Unlike the other actions, this uses the raw aggregate summaries without
            // GetMatchedSnippets. Their headers are not replaced with snippet names, and none are
            // removed.
            var snippetSummaries = ProcessDatabaseSession.Query(new JavaScriptSnippetDataAggregateQuery());
            var filters = JavaScriptSnippetQueryBuilderFilters.Build(websiteAuditCrawl, explorerRequest.Columns, snippetSummaries);

            return Json(filters);
        }
        catch 
        {
            // ignore exception
        }

        return Json(false);
    }
    
    /// <summary>
    /// Returns only the total number of rows matching the request's rule, predicates and sort. It
    /// returns 0 when there are no snippets, the query reports an error, or any exception is
    /// thrown.
    /// </summary>
    [HttpPost]
    public IActionResult QueryCount([FromBody] JavaScriptSnippetExplorerRequest explorerRequest)
    {
        var count = 0;
        
        try
        {
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
            var snippetSummaries = GetMatchedSnippets(websiteAuditCrawl);
            if (snippetSummaries.Count == 0)
            {
                return Json(new
                {
                    total = 0
                });
            }

            // The copy asks for page 1 of size 1, since only Total is read. Because it is a
            // separate object, the default sort that GetReportQuerySettings writes into a request
            // with no sort lands on the copy, not on explorerRequest.
            var snippetExplorerRequest = new JavaScriptSnippetExplorerRequest()
            {
                WebsiteAuditCrawlId = explorerRequest.WebsiteAuditCrawlId,
                PageNumber = 1,
                PageSize = 1,
                Columns = explorerRequest.Columns,
                Rule = explorerRequest.Rule,
                Predicates = explorerRequest.Predicates,
                Sort = explorerRequest.Sort,
                SheetName = explorerRequest.SheetName
            };

            var snippetResults = GetQueryResults(snippetSummaries, snippetExplorerRequest, websiteAuditCrawl);
            if (snippetResults.Error.IsNullOrEmpty())
            {
                count = snippetResults.Total;
            }
        }
        catch {}
        
        return Json(new
        {
            total = count
        });
    }

    /// <summary>
    /// Returns an HTML fragment of optgroup and option elements for the column picker. Options
    /// cover the internal URL columns plus a "JavaScript Snippets" group built with the same jsN
    /// numbering as the query.
    /// </summary>
    [HttpPost]
    public IActionResult ColumnOptions([FromBody] JavaScriptSnippetExplorerRequest explorerRequest)
    {
        var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

        // The ExplorerColumnsGroups call is made with ReportUrlScope.Internal, while Query looks
        // up header columns with ReportUrlScope.All.
        var groups = DataBuilder.ExplorerColumnsGroups<UrlResource>(ReportUrlScope.Internal, crawl).ToList();

        var group = new ExplorerColumnGroup
        {
            Name = "JavaScript Snippets",
            Columns = new List<ExplorerColumn>()
        };

        var snippetSummaries = GetMatchedSnippets(crawl);
        var idx = 0;
        foreach (var snippetSummary in snippetSummaries)
        {
            idx++;
            if (snippetSummary.ColumnNames is { Count: > 0 })
            {
                for (var i = 0; i < snippetSummary.ColumnNames.Count; i++)
                {
                    group.Columns.Add(new ExplorerColumn
                    {
                        DisplayName = snippetSummary.ColumnNames[i],
                        PropertyName = $"js{idx}.column{i}"
                    });
                }
            }
            else
            {
                group.Columns.Add(new ExplorerColumn
                {
                    DisplayName = snippetSummary.ColumnHeader,
                    PropertyName = $"js{idx}.value"
                });
            }
        }

        var newGroupSet = groups.ToList();
        // The snippet group is placed second. This needs at least one existing group: Insert(1, …)
        // on an empty list throws, and this action has no catch.
        newGroupSet.Insert(1, group);

        var colOptions = new StringBuilder();
        foreach (var optGroup in newGroupSet)
        {
            colOptions.Append(CultureInfo.InvariantCulture, $"<optgroup label=\"{HttpUtility.HtmlEncode(optGroup.Name)}\">");

            // Columns are ordered by ordinal comparison, so uppercase names come before lowercase
            // ones: "Zeta" lists before "alpha".
            foreach (var column in optGroup.Columns.OrderBy(c => c.DisplayName, StringComparer.Ordinal))
            {
                // Url in the URL group and HttpStatus in the HTTP Response group are left out of
                // the options.
                if (string.Equals(optGroup.Name, "URL", StringComparison.Ordinal) && string.Equals(column.PropertyName, "Url", StringComparison.Ordinal))
                    continue;
                if (string.Equals(optGroup.Name, "HTTP Response", StringComparison.Ordinal) && string.Equals(column.PropertyName, "HttpStatus", StringComparison.Ordinal))
                    continue;

                colOptions.Append(CultureInfo.InvariantCulture, $"<option value=\"{HttpUtility.HtmlEncode(column.PropertyName)}\">{HttpUtility.HtmlEncode(column.DisplayName)}</option>");
            }

            colOptions.Append("</optgroup>");
        }

        return Content(colOptions.ToString());
    }
    
    /// <summary>
    /// Builds query settings, runs the paged snippet query, and attaches those settings to the
    /// result so callers can read the chosen columns. A null result is passed back as is, and
    /// callers then fail when they read Error.
    /// </summary>
    internal JavaScriptSnippetQueryResults GetQueryResults(
        List<JavaScriptSnippetSummary> snippetSummaries,
        JavaScriptSnippetExplorerRequest explorerRequest,
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        var settings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl, snippetSummaries);

        var results = ProcessDatabaseSession.Query(
            new JavaScriptSnippetQuery(
                websiteAuditCrawl,
                snippetSummaries,
                settings,
                pageNumber: explorerRequest.PageNumber,
                pageSize: explorerRequest.PageSize));
        
        if (results != null)
        {
            results.Settings = settings;
        }

        return results;
    }
    
    /// <summary>
    /// Assembles settings in a fixed order: rule, predicates, sorts, then columns.
    /// </summary>
    public static JavaScriptSnippetQuerySettings GetReportQuerySettings(
        JavaScriptSnippetExplorerRequest explorerRequest,
        WebsiteAuditCrawl websiteAuditCrawl,
        List<JavaScriptSnippetSummary> snippetSummaries)
    {
        var settings = new JavaScriptSnippetQuerySettings(websiteAuditCrawl);

        if (explorerRequest.Rule != null)
            settings.AddRule(explorerRequest.Rule);

        settings.AddPredicates(explorerRequest.Predicates);

        // With no sort given, u.Url ascending becomes the default. It is written back into
        // explorerRequest.Sort, so the caller's request object is changed.
        if (!explorerRequest.Sort.HasItems())
        {
            explorerRequest.Sort = new List<Sort>
            {
                new Sort
                {
                    Field = "u.Url",
                    Operator = SortOperator.Asc
                }
            };
        }

        settings.AddSorts(explorerRequest.Sort);

        // Explicitly requested columns are added by name. Otherwise every snippet column is added,
        // numbered jsN in list order, so two snippets, one single-valued and one with two names,
        // give js1.value, js2.column0 and js2.column1.
        if (explorerRequest.Columns.HasItems())
        {
            settings.AddColumnsByName(explorerRequest.Columns);
        }
        else
        {
            var colId = 0;
            foreach (var summary in snippetSummaries)
            {
                colId++;
                if (summary.ColumnNames is { Count: > 0 })
                {
                    for (var i = 0; i < summary.ColumnNames.Count; i++)
                    {
                        settings.Columns.Add(new ExplorerColumn
                        {
                            DisplayName = summary.ColumnNames[i],
                            PropertyName = $"js{colId}.column{i}"
                        });
                    }
                }
                else
                {
                    settings.Columns.Add(new ExplorerColumn
                    {
                        DisplayName = summary.ColumnHeader,
                        PropertyName = $"js{colId}.value"
                    });
                }
            }
        }

        return settings;
    }
    
    /// <summary>
    /// Get any connected snippets
    /// </summary>
    List<JavaScriptSnippetSummary> GetMatchedSnippets(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // Every aggregated summary is fetched, whatever its snippet type. Summaries are then
        // matched to the crawl's configured items by key hash.
        var matchedSnippetSummaries = ProcessDatabaseSession.Query(new JavaScriptSnippetDataAggregateQuery());
        
        // update column header to the name and handle multiple values
        var javaScriptSnippetItems = websiteAuditCrawl.Settings.JavaScriptSnippetItems;
        
        // Hashes must be generated before the matching below compares GetKeyHash values. A null
        // item list is treated as empty.
        foreach (var itm in javaScriptSnippetItems ?? Enumerable.Empty<JavaScriptSnippetItem>())
        { 
            itm.GenerateKeyHash();
        }
        
        foreach (var result in matchedSnippetSummaries) 
        {
            // This takes the first configured item with an equal hash, searching the list once per
            // summary.
            var matchedSnippet = javaScriptSnippetItems?.FirstOrDefault(c => c.GetKeyHash() == result.KeyHash);
            // Only update column header for extraction type snippets (not exclusion types)
            if (matchedSnippet != null && matchedSnippet.SnippetType == JavaScriptSnippetType.Extraction)
            {
                // The summary's header becomes the snippet's Name and its ColumnNames are copied.
                // Summaries matched to exclusion items or to no item keep the header from the
                // aggregate query.
                result.ColumnHeader = matchedSnippet.Name;
                result.ColumnNames = matchedSnippet.ColumnNames;
            }
        }
        
        // remove any snippets that don't exist (e.g. exclusion snippets with null column headers)
        matchedSnippetSummaries.RemoveAll(e => string.IsNullOrEmpty(e.ColumnHeader));
        
        // RemoveAll above drops summaries with a null or empty header. A summary with no
        // configured item but a non-empty header still stays in the list.
        return matchedSnippetSummaries;
    }
}
