/*
 * Renders the spelling-errors explorer grid as an HTML string for one website audit crawl. It also
 * offers a count endpoint and a query-builder filter endpoint. Each request first resolves the
 * crawl and its database session. GetQueryResults then turns the request into
 * SpellingErrorsQuerySettings (rule, predicates, sort, distinct flag, columns) and runs
 * SpellingErrorsQuery on the process database session. Query builds sortable header cells from the
 * result headers, and BuildTableRows writes one row per result item, marking words found in the
 * custom dictionaries.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Api.Internal;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.SpellCheck;
using Dalrotix.Core.SpellCheck.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Api.Controllers;

public class SpellingErrorsExplorerController : BaseController
{
    public SpellingErrorsExplorerController()
    {
        // Scopes the inherited logger to the concrete controller type, so errors logged from Query
        // carry that context.
        Logger = Logger.ForContext(GetType());
    }

    [HttpPost]
    public IActionResult QueryCount([FromBody] SpellingErrorExplorerRequest explorerRequest)
    {
        var totalResults = 0;

        // Only Total is read here, so a page size of 1 keeps the rows fetched small while the
        // count still comes back on the result.
        explorerRequest.PageIndex = 1;
        explorerRequest.PageSize = 1;

        var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

        var results = GetQueryResults(explorerRequest, websiteAuditCrawl);
        // A result that carries an error reports a total of 0 instead of failing the request.
        if (results.Error.IsNullOrEmpty())
        {
            totalResults = results.Total;
        }

        return Json(new { total = totalResults });
    }

    [HttpPost]
    public IActionResult Query([FromBody] SpellingErrorExplorerRequest explorerRequest)
    {
        var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
        try
        {
            var results = GetQueryResults(explorerRequest, websiteAuditCrawl);
            if (results.Error.IsNotNullOrEmpty())
            {
                // The error is returned twice: raw in error, and wrapped in a one-cell table so
                // the grid area can show it in place of data.
                var error = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " + results.Error + "</td></tr></table>";
                return Json(new { error = results.Error, table = error, total = 0, columns = Array.Empty<string>() });
            }

            // Candidate columns come from SpellingError with an "s" prefix, so property names look
            // like "s.Word"; RowNumber is appended so a header of that name also finds a column.
            var columns = DataBuilder.Columns<SpellingError>("s");

            columns.Add(new Column { DisplayName = "Row Number", PropertyName = "s.RowNumber", Type = typeof(int) });

            var builder = new StringBuilder();
            var columnCount = 0;

            builder.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

            builder.Append("<th class=\"collapsing\">Row</th>");

            // The last header is kept so its cell can get the last-column class, compared
            // ordinally with the matched column's display name.
            var lastHeader = results.Headers.LastOrDefault();
            foreach (var header in results.Headers)
            {
                // Headers are matched to columns by display name with case ignored through
                // ToUpper; a header with no matching column gets no cell and is not counted in
                // columnCount.
                var column = columns
                    .FirstOrDefault(c => string.Equals(c.DisplayName.ToUpper(), header.ToUpper(), StringComparison.Ordinal));

                if (column != null)
                {
                    // Dots become underscores to form a CSS class; for example "s.Word" becomes
                    // "s_Word".
                    var columnPropertyNameString = column.PropertyName.Replace(".", "_");
                    var isLast = string.Equals(lastHeader, column.DisplayName, StringComparison.Ordinal);

                    // There are four header styles: last URL column, last column, URL column
                    // (property name ending in "Url"), and plain; only the plain branch adds the
                    // URL Rank popup.
                    if (isLast && column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                    {
                        builder.Append($"<th class=\"url url-column {columnPropertyNameString} last-column\">");
                    }
                    else if (isLast)
                    {
                        builder.Append($"<th class=\"{columnPropertyNameString} last-column\">");
                    }
                    else if (column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                    {
                        builder.Append($"<th class=\"url url-column {columnPropertyNameString}\">");
                    }
                    else
                    {
                        builder.Append($"<th class=\"{columnPropertyNameString}\"");

                        if (column.DisplayName.Contains("URL Rank"))
                        {
                            builder.Append(" data-html=\"" + column.DisplayName + " - <a href='#' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
                        }

                        builder.Append('>');
                    }

                    ++columnCount;

                    var indicator = "<i class=\"grey sort icon\"></i>";
                    // The header link asks for the opposite of the current sort: unsorted or
                    // ascending requests Desc, and descending requests Asc; a column sorted Desc
                    // shows the descending icon and links to Asc.
                    string newSortDirection = "Desc";
                    SortOperator? sortOperator = null;

                    var ascendingSortPrefix = string.Empty;
                    var descendingSortPrefix = string.Empty;

                    if (explorerRequest.Sort.HasItems())
                    {
                        // Only the first sort entry whose field equals this column's property name
                        // counts. GetReportQuerySettings has already run, so a request with no
                        // sort sees s.Count as ascending here.
                        var sort = explorerRequest.Sort.FirstOrDefault(s => string.Equals(s.Field, column.PropertyName, StringComparison.Ordinal));
                        if (sort != null)
                        {
                            sortOperator = sort.Operator;
                            if (sortOperator == SortOperator.Asc)
                            {
                                ascendingSortPrefix = "selected";
                                indicator = "<i class=\"black sort ascending icon\"></i>";
                                newSortDirection = "Desc";
                            }
                            else
                            {
                                descendingSortPrefix = "selected";
                                indicator = "<i class=\"black sort descending icon\"></i>";
                                newSortDirection = "Asc";
                            }
                        }
                    }

                    var title = header;

                    if (column.DisplayName.Contains("URL Rank"))
                    {
                        // URL Rank headers show the short label UR, while the full name stays in
                        // the link title.
                        title = "UR";
                    }

                    builder.Append($"<a class=\"sort\" data-direction=\"{newSortDirection}\" data-field=\"{column.PropertyName}\" title=\"{column.DisplayName}\">{title} {indicator}</a>");

                    builder.Append("<div class=\"ui dropdown right icon item sort\">");
                    builder.Append("<i class=\"ellipsis vertical icon\"></i>");
                    builder.Append("<div class=\"menu\">");

                    // The dropdown icon follows the column type: alphabet for string, content for
                    // bool, and numeric for every other type.
                    if (column.Type == typeof(string))
                    {
                        builder.Append($"<a class=\"item sort {ascendingSortPrefix}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                        builder.Append($"<a class=\"item sort {descendingSortPrefix}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                    }
                    else if (column.Type == typeof(bool))
                    {
                        builder.Append($"<a class=\"item sort {ascendingSortPrefix}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                        builder.Append($"<a class=\"item sort {descendingSortPrefix}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                    }
                    else
                    {
                        builder.Append($"<a class=\"item sort {ascendingSortPrefix}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                        builder.Append($"<a class=\"item sort {descendingSortPrefix}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                    }

                    // Clear Sort, sent with an empty direction, appears only on the column that is
                    // currently sorted.
                    if (sortOperator.HasValue)
                    {
                        builder.Append($"<a class=\"item sort\" data-direction=\"\" data-field=\"{column.PropertyName}\"><i class=\"remove icon\"></i> Clear Sort</a>");
                    }

                    builder.Append("</div>");
                    builder.Append("</th>");
                }
            }

            builder.Append("</tr></thead><tbody>");

            // With no items, a single cell spanning columnCount holds the empty message.
            if (results.Items.HasItems())
            {
                BuildTableRows(results, builder);
            }
            else
            {
                builder.Append("<tr>");
                builder.Append(CultureInfo.InvariantCulture, $"<td colspan=\"{columnCount}\">");
                builder.Append("<div>No Spelling errors found.<div>");
                builder.Append("</td>");
                builder.Append("</tr>");
            }

            builder.Append("</tbody></table>");

            // columns lists the property names of the settings' columns, not the headers shown.
            return Json(new { table = builder.ToString(), total = results.Total, columns = results.Settings.Columns.Select(c => c.PropertyName) });
        }
        catch (Exception ex)
        {
            // Any exception while building is logged with the crawl id and answered with an empty
            // table and a total of 0.
            Logger.Error(ex, "Error whilst building spelling errors explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", explorerRequest.WebsiteAuditCrawlId);

            return Json(new { table = string.Empty, total = 0, columns = Array.Empty<string>() });
        }
    }

    private void BuildTableRows(SpellingErrorsQueryResults results, StringBuilder table)
    {
        // Custom dictionary words are loaded once per render, keyed by language code, with an
        // "all" key that is checked for every row.
        var customDictionariesLookup = SpellingDictionaryClient.LoadCustomDictionaryWords(Logger);

        foreach (var item in results.Items)
        {
            try
            {
                // Items that are not string-keyed dictionaries are skipped. RowNumber,
                // LanguageCode and Word are read first because the row's data attributes need them
                // before any cell is written.
                if (item is not IDictionary<string, object> dr) continue;

                var rowNumber = dr["RowNumber"].ToString();
                var languageCode = dr["LanguageCode"].ToString();
                var word = dr["Word"].ToString();

                table.Append($"<tr ng-non-bindable data-word='{EncodeHtml(word)}' data-lang='{EncodeHtml(languageCode)}'>");

                // Cells follow the dictionary's key order; Id and UrlHash are never shown, and
                // RowNumber gets the narrow collapsing cell.
                foreach (var key in dr.Keys)
                {
                    try
                    {
                        if (string.Equals(key, "Id", StringComparison.Ordinal)) continue;
                        if (string.Equals(key, "UrlHash", StringComparison.Ordinal)) continue;

                        var val = dr[key];

                        if (string.Equals(key, "RowNumber", StringComparison.Ordinal))
                        {
                            table.Append($"<td class=\"collapsing\">{rowNumber}</td>");
                            continue;
                        }

                        var text = val.ToString();
                        // sanitizedVal replaces quotes and braces with numeric entities and is
                        // used for the dictionary lookup and value checks, while encodedVal is
                        // what gets written.
                        var sanitizedVal = text.Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
                        var encodedVal = EncodeHtml(text);

                        if (string.Equals(key, "Word", StringComparison.Ordinal))
                        {
                            table.Append("<td class=\"spelling");

                            // The word is marked ignored when it is in the list for the row's
                            // language or in the "all" list; the lookup uses the entity-replaced
                            // form, so a word containing a quote is compared as its escaped text.
                            if (customDictionariesLookup.ContainsKey(languageCode) && customDictionariesLookup[languageCode].Contains(sanitizedVal)
                                || customDictionariesLookup.ContainsKey("all") && customDictionariesLookup["all"].Contains(sanitizedVal))
                            {
                                table.Append(" ignored");
                            }

                            table.Append($"\">{encodedVal}</td>");
                        }
                        else if (!sanitizedVal.IsNullOrWhiteSpace() && !string.Equals(sanitizedVal, "Not Set", StringComparison.Ordinal))
                        {
                            if (sanitizedVal.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                || sanitizedVal.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                            {
                                table.Append($"<td ng-non-bindable class=\"url-column\" data-url=\"{encodedVal}\" ><div class=\"contain\"><span title=\"{encodedVal}\" class=\"truncated-url\" data-url='{encodedVal}'>");
                                table.Append(EncodeHtml(text.Length < 100 ? text : text.Substring(0, 100)));
                                table.Append("</span></div></td>");
                            }
                            else
                            {
                                table.Append($"<td class=\"\">{encodedVal}</td>");
                            }
                        }
                        else
                        {
                            table.Append($"<td class=\"\">{encodedVal}</td>");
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

    private static string EncodeHtml(string value)
    {
        // Null becomes empty text, and braces become numeric entities as well, since HtmlEncode
        // leaves them as they are.
        return WebUtility.HtmlEncode(value ?? string.Empty).Replace("{", "&#123;").Replace("}", "&#125;");
    }

    [HttpPost]
    public object CreateQueryBuilderFilters([FromBody] ExplorerRequest explorerRequest)
    {
        // The returned crawl is not used; the filter list is built without it.
        GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

        return SpellingErrorsQueryBuilderFilters.Build();
    }

    private SpellingErrorsQueryResults GetQueryResults(SpellingErrorExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
    {
        var reportQuerySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

        // The query may return null; Settings is attached only to a non-null result, so callers
        // can read which columns were used.
        var results = ProcessDatabaseSession.Query(new SpellingErrorsQuery(reportQuerySettings, explorerRequest.PageNumber, explorerRequest.PageSize));
        if (results != null)
        {
            results.Settings = reportQuerySettings;
        }

        return results;
    }

    private static SpellingErrorsQuerySettings GetReportQuerySettings(SpellingErrorExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
    {
        var reportQuerySettings = new SpellingErrorsQuerySettings(websiteAuditCrawl);
        // A null Rule is skipped, while predicates are always added.
        if (explorerRequest.Rule != null)
        {
            reportQuerySettings.AddRule(explorerRequest.Rule);
        }

        reportQuerySettings.AddPredicates(explorerRequest.Predicates);

        // With no sort given, s.Count ascending is written back onto the request itself, which
        // Query later reads to mark that header as sorted.
        if (!explorerRequest.Sort.HasItems())
        {
            explorerRequest.Sort = new List<Sort>
            {
                new Sort { Field = "s.Count", Operator = SortOperator.Asc }
            };
        }

        reportQuerySettings.AddSorts(explorerRequest.Sort);

        reportQuerySettings.Distinct = explorerRequest.Distinct;
        // Columns are resolved by name from the request's column list.
        reportQuerySettings.AddColumnsByName(explorerRequest.Columns);

        return reportQuerySettings;
    }
}
