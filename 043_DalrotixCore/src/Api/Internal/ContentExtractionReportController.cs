/*
 * Serves the content extraction explorer for one website audit crawl through POST actions that
 * return an HTML results table, a total row count, query builder filters and HTML column options.
 * Each action loads the crawl and opens a database session, reads one aggregate summary per
 * extraction key, and most of them match each summary to the crawl's configured extraction items
 * by key hash, discarding unmatched summaries. Extracted values are addressed as columns named
 * "ced{n}.value", numbered in summary order, with a multi-column extraction taking consecutive
 * numbers. GetQueryResults turns a request into query settings through GetReportQuerySettings and
 * runs the paged query. Query then renders sortable headers and hands row rendering to
 * BuildTableRows.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.ContentExtraction.Requests;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Dalrotix.Core.Api.Internal
{
    /// <summary>
    /// Uses Logger, ProcessDatabaseSession, DataBuilder and
    /// GetWebsiteAuditCrawlAndCreateDatabaseSession from BaseController; the session opened by that
    /// call is the one every later query in the same action runs against.
    /// </summary>
    public sealed class ContentExtractionReportController : BaseController
    {
        public ContentExtractionReportController()
        {
            // Tags the logger with the runtime type, so errors logged by these actions carry this
            // controller as their source context.
            Logger = Logger.ForContext(this.GetType());
        }

        /// <summary>
        /// Returns JSON with the table HTML in data, the total row count and the property names of
        /// the queried columns; a message table replaces the grid when nothing is configured or the
        /// query reports an error.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Query([FromBody] ContentExtractionExplorerRequest explorerRequest)
        {
            //If for some reason method fails, return an empty table
            WebsiteAuditCrawl crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

            try
            {
                // Each summary carries a KeyHash to match against configuration and a Columns
                // count saying how many value columns the extraction produces.
                var extractions = ProcessDatabaseSession.Query(new ContentExtractionDataAggregateQuery());

                var extractionConfigItems = crawl.Settings.ContentExtractionItems;

                // Hashes must be generated before the matching loop below, because that loop
                // compares against GeneratedKeyHash.
                foreach (var item in extractionConfigItems)
                {
                    item.GenerateKeyHash();
                }

                foreach (var result in extractions)
                {
                    // Linear search for the first config item with the same hash, so the work
                    // grows with summaries times config items; the first match wins if hashes
                    // repeat.
                    var item = extractionConfigItems.FirstOrDefault(c => c.GeneratedKeyHash == result.KeyHash);
                    if (item == null)
                    {
                        continue;
                    }

                    // Name becomes the display header, and Operation later decides how
                    // BuildTableRows renders each cell of this extraction.
                    result.ColumnHeader = item.Name;
                    result.Format = item.Format;
                    result.Operation = item.Operation;
                }

                // Summaries that matched no config item, or whose item has an empty name, still
                // have no header and are dropped here, so only configured extractions get columns.
                extractions.RemoveAll((e) => string.IsNullOrEmpty(e.ColumnHeader));

                // With nothing left after filtering, the query is skipped and a fixed message
                // table with a total of 0 and no columns is returned.
                if (extractions.Count == 0)
                {
                    return Json(new
                    {
                        data = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>No data was extracted</strong></td></tr></table>",
                        total = 0,
                        columns = Array.Empty<string>()
                    });
                }

                var results = await GetQueryResults(extractions, explorerRequest, crawl);

                // A non-empty Error is passed back both as its own field and inside the message
                // table.
                if (results.Error.IsNotNullOrEmpty())
                {
                    return Json(new
                    {
                        error = results.Error,
                        data = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " +
                            results.Error +
                            "</td></tr></table>",
                        total = 0,
                        columns = Array.Empty<string>()
                    });
                }

                var columns = new List<Column>();
                // URL resource columns under alias "u" come first so result headers such as the
                // URL can be mapped back to property names like "u.Url".
                var urlColumns = DataBuilder.Columns<UrlResource>(alias: "u");
                columns.AddRange(urlColumns);

                //Add row number
                Column rowNumberColumn = new Column { DisplayName = "Row Number", PropertyName = "u.RowNumber", Type = typeof(int) };
                // Lets a "Row Number" header resolve to "u.RowNumber" for sorting.
                columns.Add(rowNumberColumn);

                //Body
                var table = new StringBuilder();
                table.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

                //Get actual result count
                var columnCount = 0;
                // The last result header is compared with each column's display name to add the
                // last-column CSS class.
                var lastColumnName = results.Headers.LastOrDefault();

                //Headers
                var j = 0;

                // Numbering runs across all extractions in order: a one-column extraction "A" then
                // a three-column "B" give "ced1.value" shown as "A", then "ced2.value" to
                // "ced4.value" shown as "B 1", "B 2", "B 3". A Columns value of 0 or less adds
                // nothing and does not advance j.
                foreach (var k in extractions)
                {
                    // The type chosen here picks the sort menu wording below: alphabetic for
                    // string, content for bool, numeric for anything else.
                    var colType = ContentExtractionQueryBuilderFilters.GetColumnType(k);

                    //Build header name
                    if (k.Columns == 1)
                    {
                        j++;

                        Column column = new Column
                        {
                            DisplayName = k.ColumnHeader,
                            PropertyName = $"ced{j}.value",
                            Type = colType
                        };

                        columns.Add(column);
                    }
                    else if (k.Columns > 1)
                    {
                        for (int i = 0; i < k.Columns; i++)
                        {
                            j++;

                            Column column = new Column
                            {
                                DisplayName = k.ColumnHeader + $" {i + 1}",
                                PropertyName = $"ced{j}.value",
                                Type = colType
                            };

                            columns.Add(column);
                        }
                    }
                }

                // The Row header is always written first and is not counted in columnCount.
                table.Append($"<th class=\"collapsing\">Row</th>");

                foreach (var header in results.Headers)
                {
                    // Headers are matched to columns by display name regardless of case, by
                    // upper-casing both; a header with no matching column gets no th at all.
                    var column = columns.FirstOrDefault(c => string.Equals(c.DisplayName.ToUpper(), header.ToUpper(),
                        StringComparison.Ordinal));

                    if (column == null)
                    {
                        continue;
                    }

                    // Dots become underscores for use as a CSS class, so "ced2.value" becomes
                    // "ced2_value".
                    var propertyName = column.PropertyName.Replace(".", "_");
                    var isLastColumn = string.Equals(lastColumnName, column.DisplayName, StringComparison.Ordinal);

                    // Branch order matters: the URL column always gets the fixed-width
                    // first-column markup, and a last column ending in "Url" is tested before the
                    // plain last-column case.
                    if (string.Equals(column.PropertyName, "u.Url", StringComparison.Ordinal))
                    {
                        table.Append($"<th class=\"first-column url url-column {propertyName}\" width=\"500\">");
                    }
                    else if (isLastColumn && column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                    {
                        table.Append($"<th class=\"url url-column {propertyName} last-column\">");
                    }
                    else if (isLastColumn)
                    {
                        table.Append($"<th class=\"{propertyName} last-column\">");
                    }
                    else if (column.PropertyName.EndsWith("Url", StringComparison.Ordinal))
                    {
                        table.Append($"<th class=\"url url-column {propertyName}\">");
                    }
                    else
                    {
                        table.Append($"<th class=\"{propertyName}\"");

                        // Only columns outside the URL and last-column branches can get this
                        // learn-more popup, since the popup attribute is written in this branch
                        // alone.
                        if (column.DisplayName.Contains("URL Rank"))
                        {
                            table.Append(" data-html=\"" + column.DisplayName + " - <a href='#' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
                        }

                        table.Append('>');
                    }

                    columnCount++;

                    var icon = "<i class=\"grey sort icon\"></i>";
                    // data-direction holds the direction a click on the header will request next:
                    // unsorted or ascending columns offer Desc, and a descending column offers
                    // Asc.
                    var direction = "Desc";

                    SortOperator? activeSortOperator = null;
                    var ascSelected = string.Empty;
                    var descSelected = string.Empty;

                    if (explorerRequest.Sort.HasItems())
                    {
                        // Only the first sort entry whose Field equals the column's property name
                        // exactly is used to mark this header.
                        var sorted = explorerRequest.Sort.FirstOrDefault(s => string.Equals(s.Field, column.PropertyName,
                            StringComparison.Ordinal));

                        if (sorted != null)
                        {
                            activeSortOperator = sorted.Operator;

                            if (activeSortOperator == SortOperator.Asc)
                            {
                                ascSelected = "selected";
                                icon = "<i class=\"black sort ascending icon\"></i>";
                                direction = "Desc";
                            }
                            else
                            {
                                descSelected = "selected";
                                icon = "<i class=\"black sort descending icon\"></i>";
                                direction = "Asc";
                            }
                        }
                    }

                    // Both the title and the visible header text are HTML-encoded here.
                    table.Append(
                        $"<a class=\"sort\" data-direction=\"{direction}\" data-field=\"{column.PropertyName}\" title=\"{HttpUtility.HtmlEncode(column.DisplayName)}\">{HttpUtility.HtmlEncode(header)} {icon}</a>");

                    table.Append("<div class=\"ui dropdown right icon item sort\">");
                    table.Append("<i class=\"ellipsis vertical icon\"></i>");
                    table.Append("<div class=\"menu\">");

                    if (column.Type == typeof (string))
                    {
                        table.Append(
                            $"<a class=\"item sort {ascSelected}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                        table.Append(
                            $"<a class=\"item sort {descSelected}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                    }
                    else if (column.Type == typeof (bool))
                    {
                        table.Append(
                            $"<a class=\"item sort {ascSelected}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                        table.Append(
                            $"<a class=\"item sort {descSelected}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                    }
                    else
                    {
                        table.Append(
                            $"<a class=\"item sort {ascSelected}\" data-direction=\"Asc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                        table.Append(
                            $"<a class=\"item sort {descSelected}\" data-direction=\"Desc\" data-field=\"{column.PropertyName}\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                    }

                    // Clear Sort appears only on the column that is currently sorted and sends an
                    // empty direction.
                    if (activeSortOperator.HasValue)
                    {
                        table.Append(
                            $"<a class=\"item sort\" data-direction=\"\" data-field=\"{column.PropertyName}\"><i class=\"remove icon\"></i> Clear Sort</a>");
                    }

                    table.Append("</div>");
                    table.Append("</div>");
                    table.Append("</th>");
                }

                table.Append("</tr></thead><tbody>");

                if (results.Items.HasItems())
                {
                    BuildTableRows(extractions, results, table);
                }
                else
                {
                    table.Append("<tr>");
                    // colspan uses columnCount, which counts only the headers matched to a column
                    // in the loop above.
                    table.Append(CultureInfo.InvariantCulture, $"<td colspan=\"{columnCount}\">");
                    table.Append("No Content Extractions found.");
                    table.Append("</td>");
                    table.Append("</tr>");
                }

                table.Append("</tbody></table>");

                // Column names come from the settings that GetQueryResults attached to the
                // results, not from the columns list built above.
                return Json(new
                {
                    data = table.ToString(),
                    total = results.Total,
                    columns = results.Settings.Columns.Select(c => c.PropertyName)
                });
            }
            catch (Exception e)
            {
                // Any failure after the crawl is loaded is logged with the crawl id and answered
                // with empty data, a total of 0 and no columns.
                Logger.Error(e,
                    "Error whilst building content extraction explorer table for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
                    explorerRequest.WebsiteAuditCrawlId);
                return Json(new { data = string.Empty, total = 0, columns = Array.Empty<string>() });
            }
        }

        /// <summary>
        /// Each result item is read as a string-keyed dictionary and its cells are written in the
        /// dictionary's key order. Items that are not dictionaries, or that lack a Url or an Id
        /// parsable as an int, produce no row. Exceptions are swallowed per row and per cell, so
        /// one bad value does not stop the rest of the table.
        /// </summary>
        private static void BuildTableRows(List<Dalrotix.Core.ContentExtraction.ExtractedContentSummary>
            extractions, ContentExtractionQueryResults results, StringBuilder table)
        {
            foreach (var item in results.Items)
            {
                try
                {
                    var values = item as IDictionary<string, object?>;

                    if (values is null)
                    {
                        continue;
                    }

                    // A missing or null RowNumber becomes an empty string, so the row cell is
                    // still written.
                    var rowNumber = values.TryGetValue("RowNumber", out var rn) ? rn?.ToString() : null;
                    rowNumber ??= string.Empty;

                    if (!values.TryGetValue("Url", out var uObj) || uObj is null)
                    {
                        continue;
                    }

                    // The URL is HTML-encoded and its braces are turned into numeric entities;
                    // together with ng-non-bindable on the row and cell, this keeps the browser's
                    // template layer from reading braces in crawled URLs as expressions.
                    var url = (HttpUtility.HtmlEncode(uObj.ToString())?
                                   .Replace("{", "&#123;")
                                   .Replace("}", "&#125;")
                               ?? string.Empty);

                    UriHelper.TryCreate(url);

                    // The Id must parse with the invariant culture because it is written into
                    // data-id for the row.
                    if (!values.TryGetValue("Id", out var idObj) || idObj is null ||
                        !int.TryParse(idObj.ToString(), CultureInfo.InvariantCulture, out var id))
                    {
                        continue;
                    }

                    table.Append(CultureInfo.InvariantCulture,
                        $"<tr ng-non-bindable data-id=\"{id}\">");

                    foreach (var key in values.Keys)
                    {
                        try
                        {
                            // Id and UrlHash are row keys and never get a visible cell.
                            if (string.Equals(key, "Id", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(key, "UrlHash", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // A null value becomes the text "Not Set", which the extraction
                            // branches below treat as a value that was never found.
                            var value = values[key]?.ToString() ?? "Not Set";

                            if (string.Equals(key, "RowNumber", StringComparison.OrdinalIgnoreCase))
                            {
                                table.Append($"<td class=\"collapsing\">{rowNumber}</td>");
                                continue;
                            }

                            // Unlike the other key checks, this one is case-sensitive, so a key of
                            // "url" would fall through to the generic cell path.
                            if (string.Equals(key, "Url", StringComparison.Ordinal))
                            {
                                table.Append("<td ng-non-bindable class=\"first-column url url-column\" width=\"500\">");
                                table.Append("<div class=\"contain\">");
                                table.Append(
                                    "<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");
                                table.Append($"<span class=\"row-url\" title=\"{url}\">");

                                // The cut is made on encoded text, so an entity such as "&amp;"
                                // counts as five of the 100 characters; the full encoded URL stays
                                // in the title attribute.
                                if (url.Length < 100)
                                {
                                    table.Append(url);
                                }
                                else
                                {
                                    table.Append(url.AsSpan(0, 100));
                                }

                                table.Append("</span>");
                                table.Append("</div>");
                                table.Append("</td>");
                                continue;
                            }

                            // Only keys exactly equal to an extraction's ColumnHeader are rendered
                            // by operation; every other key is shown as encoded text cut to 60
                            // characters.
                            var extractionItem = extractions.FirstOrDefault(c => string.Equals(c.ColumnHeader, key,
                                StringComparison.Ordinal));

                            if (extractionItem == null)
                            {
                                var safeValue = HttpUtility.HtmlEncode(value);
                                if (safeValue.Length > 60)
                                {
                                    table.Append($"<td>{safeValue.AsSpan(0, 60)}</td>");
                                }
                                else
                                {
                                    table.Append($"<td>{safeValue}</td>");
                                }
                                continue;
                            }

                            switch (extractionItem.Operation)
                            {
                                // Count, WordCount and Length cells show the value as it is, or
                                // "Not Found" when it was null.
                                case ContentExtractionOperation.Count:
                                case ContentExtractionOperation.WordCount:
                                case ContentExtractionOperation.Length:
                                    if (string.Equals(value, "Not Set", StringComparison.Ordinal))
                                    {
                                        table.Append("<td>Not Found</td>");
                                    }
                                    else
                                    {
                                        table.Append($"<td>{value}</td>");
                                    }
                                    break;
                                case ContentExtractionOperation.Check:
                                    // A Check extraction shows "Exists" only when the value is
                                    // exactly "1"; any other value, including null, shows "Not
                                    // Found".
                                    if (string.Equals(value, "1", StringComparison.Ordinal))
                                    {
                                        table.Append("<td>Exists</td>");
                                    }
                                    else
                                    {
                                        table.Append("<td>Not Found</td>");
                                    }
                                    break;
                                default:
                                    if (string.Equals(value, "Not Set", StringComparison.Ordinal))
                                    {
                                        table.Append("<td>Not Found</td>");
                                        // Inside the key loop this continue moves to the next key,
                                        // which here has the same effect as break.
                                        continue;
                                    }

                                    // Encoding happens before the 60-character cut, so the cut
                                    // counts encoded characters.
                                    var value2 = HttpUtility.HtmlEncode(value);

                                    if (value2.Length > 60)
                                    {
                                        table.Append(
                                            $"<td>{value2.AsSpan(0, 60)}</td>");
                                    }
                                    else
                                    {
                                        table.Append($"<td>{value2}</td>");
                                    }
                                    break;
                            }
                        }
                        catch
                        {
                            // ignore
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
        /// Passes the unfiltered aggregate summaries and the requested columns to the filter
        /// builder; any exception yields a JSON false instead of filters.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateQueryBuilderFilters([FromBody] ContentExtractionExplorerRequest explorerRequest)
        {
            try
            {
                WebsiteAuditCrawl websiteAuditCrawl =
                    GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

                var aggregates = ProcessDatabaseSession.Query(new ContentExtractionDataAggregateQuery());

                var filters = ContentExtractionQueryBuilderFilters.Build(websiteAuditCrawl, explorerRequest.Columns,
                    aggregates);

                return Json(filters);
            }
            catch
            {
                // Do nothing
            }

            return Json(false);
        }

        /// <summary>
        /// Only the total is needed, so the request is changed to ask for a single row; a query
        /// error or any exception reports a total of 0.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> QueryCount([FromBody] ContentExtractionExplorerRequest explorerRequest)
        {
            var count = 0;
            try
            {
                explorerRequest.PageIndex = 1;
                explorerRequest.PageSize = 1;

                WebsiteAuditCrawl websiteAuditCrawl =
                    GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId, false);

                var extractions = ProcessDatabaseSession.Query(new ContentExtractionDataAggregateQuery());

                var extractionConfigItems = websiteAuditCrawl.Settings.ContentExtractionItems;

                foreach (var item in extractionConfigItems)
                {
                    item.GenerateKeyHash();
                }

                foreach (var result in extractions)
                {
                    var item = extractionConfigItems.FirstOrDefault(c => c.GeneratedKeyHash == result.KeyHash);
                    if (item == null)
                    {
                        continue;
                    }

                    // Only the header is copied here, since this action returns the count and
                    // never renders cells.
                    result.ColumnHeader = item.Name;
                }

                extractions.RemoveAll((e) => string.IsNullOrEmpty(e.ColumnHeader));

                var results = await GetQueryResults(extractions, explorerRequest, websiteAuditCrawl);

                if (results.Error.IsNullOrEmpty())
                {
                    count = results.Total;
                }
            }
            catch
            {
            }

            return Json(new { total = count });
        }

        /// <summary>
        /// Builds the settings, runs the paged extraction query on the current session and attaches
        /// the settings to the results so callers can read the queried columns from them.
        /// </summary>
        internal async Task<ContentExtractionQueryResults> GetQueryResults(List<Dalrotix.Core.ContentExtraction.ExtractedContentSummary> extractedContentSummaries,  ContentExtractionExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var querySettings = await GetReportQuerySettings(explorerRequest, websiteAuditCrawl,
                ProcessDatabaseSession);

            var results =
                ProcessDatabaseSession.Query(new ContentExtractionQuery(websiteAuditCrawl, extractedContentSummaries, querySettings,
                    explorerRequest.PageNumber, explorerRequest.PageSize));

            if (results != null)
            {
                results.Settings = querySettings;
            }

            return results;
        }

        /// <summary>
        /// Static and given the session explicitly, so it can build settings without a controller;
        /// it may change explorerRequest by filling in a default sort.
        /// </summary>
        public static async Task<ContentExtractionQuerySettings> GetReportQuerySettings(ContentExtractionExplorerRequest explorerRequest,
            WebsiteAuditCrawl websiteAuditCrawl, Dalrotix.Core.Data.ProcessDatabaseSession processDatabaseSession)
        {
            ContentExtractionQuerySettings querySettings = new ContentExtractionQuerySettings(websiteAuditCrawl);

            //Apply rule. (should only be explorer, as really this report doesnt make sense as an embedded report)
            if (explorerRequest.Rule != null)
            {
                // A rule is added only when the request carries one.
                querySettings.AddRule(explorerRequest.Rule);
            }

            querySettings.AddPredicates(explorerRequest.Predicates);

            //Add Sorts if none available from request
            if (!explorerRequest.Sort.HasItems())
            {
                explorerRequest.Sort = new List<Dalrotix.WebsiteAuditor.Reporting.Sort>()
                {
                    new Dalrotix.WebsiteAuditor.Reporting.Sort()
                    {
                        Field = "u.Url",
                        Operator = SortOperator.Asc
                    }
                };
            }

            querySettings.AddSorts(explorerRequest.Sort);

            if (explorerRequest.Columns.HasItems())
            {
                // Columns named in the request are used as given.
                querySettings.AddColumnsByName(explorerRequest.Columns);
            }
            else
            {
                // Without requested columns, every summary from a fresh aggregate query is
                // numbered into "ced{j}.value" columns the same way as in Query, but without the
                // config hash matching the actions apply.
                var allColumns = processDatabaseSession
                    .Query(new ContentExtractionDataAggregateQuery());

                var j = 0;

                foreach (var extraction in allColumns)
                {
                    //Build header name
                    if (extraction.Columns == 1)
                    {
                        j++;

                        querySettings.Columns.Add(new ExplorerColumn()
                        {
                            DisplayName = extraction.ColumnHeader,
                            PropertyName = $"ced{j}.value"
                        });
                    }
                    else if (extraction.Columns > 1)
                    {
                        for (int i = 0; i < extraction.Columns; i++)
                        {
                            j++;

                            querySettings.Columns.Add(new ExplorerColumn()
                            {
                                DisplayName = extraction.ColumnHeader + $" {i + 1}",
                                PropertyName = $"ced{j}.value"
                            });
                        }
                    }
                }
            }

            return querySettings;
        }

        /// <summary>
        /// Returns HTML optgroups for the column picker: the URL resource column groups, with an
        /// "Extraction Rules" group built from the configured extractions and numbered like the
        /// table columns.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ColumnOptions([FromBody] ContentExtractionExplorerRequest columnRequest)
        {
            WebsiteAuditCrawl crawl =
                GetWebsiteAuditCrawlAndCreateDatabaseSession(columnRequest.WebsiteAuditCrawlId, false);

            var optionGroups = DataBuilder.ExplorerColumnsGroups<UrlResource>(ReportUrlScope.Internal, crawl).ToList();

            //Add extracted content
            var customizedGroup = new ExplorerColumnGroup();
            customizedGroup.Name = "Extraction Rules";
            customizedGroup.Columns = new List<ExplorerColumn>();

            var extractions = ProcessDatabaseSession.Query(new ContentExtractionDataAggregateQuery());

            var extractionConfigItems = crawl.Settings.ContentExtractionItems;

            foreach (var item in extractionConfigItems)
            {
                item.GenerateKeyHash();
            }

            foreach (var result in extractions)
            {
                var item = extractionConfigItems.FirstOrDefault(c => c.GeneratedKeyHash == result.KeyHash);
                if (item == null)
                {
                    continue;
                }

                result.ColumnHeader = item.Name;
            }

            extractions.RemoveAll((e) => string.IsNullOrEmpty(e.ColumnHeader));

            var j = 0;
            foreach (var extraction in extractions)
            {
                //Build header name
                if (extraction.Columns == 1)
                {
                    j++;
                    
                    customizedGroup.Columns.Add(new ExplorerColumn()
                    {
                        DisplayName = extraction.ColumnHeader,
                        PropertyName = $"ced{j}.value"
                    });
                }
                else if (extraction.Columns > 1)
                {
                    for (int i = 0; i < extraction.Columns; i++)
                    {
                        j++;

                        customizedGroup.Columns.Add(new ExplorerColumn()
                        {
                            DisplayName = extraction.ColumnHeader + $" {i + 1}",
                            PropertyName = $"ced{j}.value"
                        });
                    }
                }
            }

            var groups = optionGroups.ToList();
            // Insert at index 1 places the extraction group second and needs at least one existing
            // group; with an empty list it throws ArgumentOutOfRangeException.
            groups.Insert(1, customizedGroup);

            StringBuilder option = new StringBuilder();

            foreach (var group in groups)
            {
                option.Append($"<optgroup label=\"{@group.Name}\">");
                // Options are sorted by display name with ordinal comparison, so upper-case names
                // come before lower-case ones.
                foreach (var column in group.Columns.OrderBy(c=>c.DisplayName, StringComparer.Ordinal))
                {
                    // The Url column in the URL group and the HttpStatus column in the HTTP
                    // Response group are left out of the options.
                    if (string.Equals(@group.Name, "URL", StringComparison.Ordinal) &&
                        string.Equals(column.PropertyName, "Url", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (string.Equals(@group.Name, "HTTP Response", StringComparison.Ordinal) &&
                        string.Equals(column.PropertyName, "HttpStatus", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The property name is the option value sent back as a requested column, while
                    // the display name is HTML-encoded for the label.
                    option.Append($"<option value=\"{column.PropertyName}\">{HttpUtility.HtmlEncode(column.DisplayName)}</option>");
                }

                option.Append("</optgroup>");
            }
            return Content(option.ToString());
        }
    }
}
