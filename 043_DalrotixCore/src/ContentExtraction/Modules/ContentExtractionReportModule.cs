/*
 * Serves the content-extraction report screen through four POST routes: an HTML data grid wrapped
 * in JSON, a row count, query-builder filters, and a column picker. Each handler binds a
 * ContentExtractionExplorerRequest, loads the crawl by id, and then queries ProcessDatabaseSession
 * for the extraction summaries. Each summary is matched to its crawl setting by KeyHash to get a
 * display name. GetReportQuerySettings and GetQueryResults turn the request into a paged
 * ContentExtractionQuery. Query, GetReportQuerySettings and ColumnOptions all number the
 * extracted-value columns ced1, ced2, … in the same way, so those three loops must stay in step
 * for headers, selected columns and picker options to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.ContentExtraction.Queries;
using Dalrotix.Core.ContentExtraction.Requests;
using Dalrotix.Core.Data;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.ContentExtraction.Modules
{
    internal class ContentExtractionReportModule : BaseModule
    {
        private readonly Application _application;
        private readonly ILicenseClient _licenseClient;

        public ContentExtractionReportModule(
            Application application,
            MainDatabaseSession mainDatabaseSession,
            ILogger logger) : base(mainDatabaseSession, logger, "ContentExtractionReport")
        {
            // This Nancy setting is static, so it applies to every Nancy JSON response in the
            // process, not just this module's. Raising it to the maximum lets the large HTML grid
            // string in Query's response be serialized.
            global::Nancy.Json.JsonSettings.MaxJsonLength = Int32.MaxValue;

            _application = application;

            // Each route lambda ignores its argument and passes it on. The handlers read their
            // input from the bound request body instead.
            Post["Query"] = o => Query(o);
            Post["QueryCount"] = o => QueryCount(o);
            Post["CreateQueryBuilderFilters"] = o => CreateQueryBuilderFilters(o);
            Post["ColumnOptions"] = o => ColumnOptions(o);
        }

        /// <summary>
        /// Builds the grid in a fixed order: bind, load crawl, enrich summaries, run the query,
        /// build the candidate columns, render matching headers, then render rows. Any exception
        /// anywhere, including First finding no setting for a KeyHash, falls to the final catch.
        /// That catch returns an empty Html, Total 0 and an empty Columns string.
        /// </summary>
        public Response Query(object o)
        {
            var request = this.Bind<ContentExtractionExplorerRequest>();
            // Every handler in this module calls this before it touches ProcessDatabaseSession.
            var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            try
            {
                var extractedContentSummaries = ProcessDatabaseSession
                    .Query(new ContentExtractionDataAggregateQuery());

                var extractedContentSettings = websiteAuditCrawl.Settings.ContentExtractionItems;
                // Copies each summary's name, format and operation from the crawl setting with the
                // same KeyHash. BuildTableRows later matches row keys against ColumnHeader and
                // picks the cell format from Operation. First throws when a summary has no
                // matching setting.
                foreach (var result in extractedContentSummaries)
                {
                    var extractedContentSetting = extractedContentSettings.First(c => c.KeyHash == result.KeyHash);
                    result.ColumnHeader = extractedContentSetting.Name;
                    result.Format = extractedContentSetting.Format;
                    result.Operation = extractedContentSetting.Operation;
                }

                // With no summaries there are no extraction columns to show, so a one-cell message
                // table is returned and the query is not run.
                if (extractedContentSummaries.Count == 0)
                {
                    return Response.AsJson(new
                    {
                        Html = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>No data was extracted</strong></td></tr></table>",
                        Total = 0,
                        Columns = string.Empty
                    });
                }

                var contentExtractionQueryResults = GetQueryResults(extractedContentSummaries, request, websiteAuditCrawl);
                // A query-level error is sent back twice: as the Error field, and inside a message
                // table so the grid area shows it.
                if (contentExtractionQueryResults.Error.IsNotNullOrEmpty())
                {
                    return Response.AsJson(new
                    {
                        Error = contentExtractionQueryResults.Error,
                        Html =
                            $"<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> {contentExtractionQueryResults.Error}</td></tr></table>",
                        Total = 0,
                        Columns = string.Empty
                    });
                }


                // Collects every column a returned header might name: the URL resource columns
                // under alias "u", the row number, and the extracted-value columns. Only those
                // that match a header get rendered.
                var columns = new List<Column>();
                var urlColumns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);
                columns.AddRange(urlColumns);
                columns.Add(new Column
                {
                    DisplayName = "Row Number",
                    PropertyName = "u.RowNumber",
                    Type = typeof(int)
                });

                var table = new StringBuilder();

                table.Append(
                    "<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");
                var headerIndex = 0;
                var lastHeader = contentExtractionQueryResults.Headers.LastOrDefault();

                // Numbers the extracted-value columns across all summaries. For example, summaries
                // with Columns 1 and 3 give ced1 named "Title", then ced2, ced3 and ced4 named
                // "Price 1", "Price 2" and "Price 3". A summary with Columns 0 or less adds
                // nothing and does not advance the counter.
                var headerCounter = 0;

                foreach (var config in extractedContentSummaries)
                {
                    if (config.Columns == 1)
                    {
                        headerCounter++;
                        var column = new Column();
                        column.DisplayName = config.ColumnHeader;
                        column.PropertyName = $"ced{headerCounter}.value";
                        columns.Add(column);
                    }
                    else if (config.Columns > 1)
                    {
                        for (var i = 0; i < config.Columns; i++)
                        {
                            headerCounter++;
                            var column = new Column();
                            column.DisplayName = config.ColumnHeader + $" {i + 1}";
                            column.PropertyName = $"ced{headerCounter}.value";
                            columns.Add(column);
                        }
                    }
                }

                // The row-number header is always written first and is not counted in headerIndex.
                table.Append("<th class=\"collapsing\">Row</th>");
                foreach (var header in contentExtractionQueryResults.Headers)
                {
                    // Headers match display names without regard to case. A header with no
                    // matching column is skipped entirely and adds no th, so it is not counted in
                    // the colspan used for the empty-result row.
                    var column = columns.FirstOrDefault(c => c.DisplayName.ToUpper() == header.ToUpper());
                    if (column != null)
                    {
                        var propertyName = column.PropertyName.Replace(".", "_");
                        // Unlike the header lookup, this comparison is case-sensitive. A header
                        // that matched only by ignoring case will not get the last-column class.
                        var isLastHeader = lastHeader == column.DisplayName;

                        // Chooses the th classes in priority order: the u.Url column first; then
                        // the last header, with URL styling if its property ends in "Url"; then
                        // other URL columns; then plain columns. Only plain columns can carry the
                        // URL Rank popup.
                        if (column.PropertyName == "u.Url")
                        {
                            table.Append("<th class=\"first-column url url-column " + propertyName +
                                         "\" width=\"500\">");
                        }
                        else if (isLastHeader && column.PropertyName.EndsWith("Url"))
                        {
                            table.Append("<th class=\"url url-column " + propertyName + " last-column\">");
                        }
                        else if (isLastHeader)
                        {
                            table.Append("<th class=\"" + propertyName + " last-column\">");
                        }
                        else if (column.PropertyName.EndsWith("Url"))
                        {
                            table.Append("<th class=\"url url-column " + propertyName + "\">");
                        }
                        else
                        {
                            // This branch leaves the opening tag open so the optional data-html
                            // attribute can be added. The closing ">" is appended after it.
                            table.Append("<th class=\"" + propertyName + "\"");
                            if (column.DisplayName.Contains("URL Rank"))
                            {
                                table.Append(" data-html=\"" + column.DisplayName +
                                             " - <a href='javascript:void(0);' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
                            }

                            table.Append(">");
                        }


                        headerIndex++;

                        // By default an unsorted column shows a grey icon, and clicking it
                        // requests Desc.
                        var sortDirection = "<i class=\"grey sort icon\"></i>";
                        var direction = "Desc";
                        SortOperator? sortColumnOperator = null;
                        var ascendingMenuSelectedClass = string.Empty;
                        var descendingMenuSelectedClass = string.Empty;

                        // "direction" is the order the header link asks for on the next click, so
                        // it is the reverse of the current order. If the column is now sorted Asc,
                        // the link sends Desc and the Asc menu item is marked selected. If it is
                        // sorted Desc, the link sends Asc. Only the first sort entry whose Field
                        // equals this column's PropertyName is used.
                        if (request.Sort.HasItems())
                        {
                            var sort = request.Sort.FirstOrDefault(s => s.Field == column.PropertyName);
                            if (sort != null)
                            {
                                sortColumnOperator = sort.Operator;
                                if (sortColumnOperator == SortOperator.Asc)
                                {
                                    ascendingMenuSelectedClass = "selected";
                                    sortDirection = "<i class=\"black sort ascending icon\"></i>";
                                    direction = "Desc";
                                }
                                else
                                {
                                    descendingMenuSelectedClass = "selected";
                                    sortDirection = "<i class=\"black sort descending icon\"></i>";
                                    direction = "Asc";
                                }
                            }
                        }


                        // The link text uses the header text exactly as the query returned it. The
                        // title uses the matched column's display name.
                        var displayName = header;
                        table.Append("<a class=\"sort\" data-direction=\"" + direction + "\" data-field=\"" +
                                     column.PropertyName + "\" title=\"" + column.DisplayName +
                                     "\" href=\"javascript:void(0);\">" + displayName + " " + sortDirection +
                                     "</a>");
                        table.Append("<div class=\"ui dropdown right icon item sort\">");
                        table.Append("<i class=\"ellipsis vertical icon\"></i>");
                        table.Append("<div class=\"menu\">");
                        // The dropdown icons depend on the column type: alphabet icons for
                        // strings, content icons for booleans, and numeric icons for anything
                        // else.
                        if (column.Type == typeof(string))
                        {
                            table.Append("<a class=\"item sort " + ascendingMenuSelectedClass +
                                         "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName +
                                         "\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                            table.Append("<a class=\"item sort " + descendingMenuSelectedClass +
                                         "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName +
                                         "\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                        }
                        else if (column.Type == typeof(bool))
                        {
                            table.Append("<a class=\"item sort " + ascendingMenuSelectedClass +
                                         "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName +
                                         "\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                            table.Append("<a class=\"item sort " + descendingMenuSelectedClass +
                                         "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName +
                                         "\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                        }
                        else
                        {
                            table.Append("<a class=\"item sort " + ascendingMenuSelectedClass +
                                         "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName +
                                         "\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                            table.Append("<a class=\"item sort " + descendingMenuSelectedClass +
                                         "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName +
                                         "\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                        }

                        // "Clear Sort" is offered only on a column that is currently sorted. It
                        // sends an empty direction for that field.
                        if (sortColumnOperator != null)
                        {
                            table.Append("<a class=\"item sort\" data-direction=\"\" data-field=\"" +
                                         column.PropertyName + "\"><i class=\"remove icon\"></i> Clear Sort</a>");
                        }

                        table.Append("</div>");
                        table.Append("</th>");
                    }
                }

                table.Append("</tr></thead><tbody>");
                // Cells are appended in each row's key order, not in header order. They line up
                // with the headers only when the query returns row keys in the same order as
                // Headers.
                if (contentExtractionQueryResults.Items.HasItems())
                {
                    BuildTableRows(extractedContentSummaries, contentExtractionQueryResults, table, request, websiteAuditCrawl);
                }
                else
                {
                    table.Append("<tr>");
                    // headerIndex counts only the headers that were rendered, so the message spans
                    // those columns.
                    table.Append(string.Format("<td colspan=\"{0}\">", headerIndex));
                    table.Append("No URLs found.");
                    table.Append("</td>");
                    table.Append("</tr>");
                }

                table.Append("</tbody></table>");

                return Response.AsJson(new
                {
                    Html = table.ToString(),
                    Total = contentExtractionQueryResults.Total,
                    Columns = contentExtractionQueryResults.Settings.Columns.Select(c => c.PropertyName)
                });

            }
            catch
            {
                return Response.AsJson(new
                {
                    Html = string.Empty,
                    Total = 0,
                    Columns = string.Empty
                });
            }
        }

        /// <summary>
        /// Writes one tr per result item, with a data-id attribute taken from the row's Id. Items
        /// that are not string-keyed dictionaries are skipped. Errors are caught at two levels: a
        /// failing cell is dropped and later cells shift left, while a failure outside the cell
        /// loop abandons the rest of that row.
        /// </summary>
        private static void BuildTableRows(List<ExtractedContentSummary> extractions, ContentExtractionQueryResults results, StringBuilder table, ContentExtractionExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            foreach (var response in results.Items)
            {
                try
                {
                    var reportRow = response as IDictionary<string, dynamic>;
                    if (reportRow == null)
                    {
                        continue;
                    }

                    // RowNumber, Url and Id must exist in every row. A missing key throws here,
                    // before the tr is written, and the outer catch skips the row.
                    var rowNumber = reportRow["RowNumber"].ToString();


                    // The URL is HTML-encoded, and then double quotes and braces are replaced with
                    // numeric entities. This lets it sit inside the title attribute and element
                    // text without breaking the markup.
                    var url = HttpUtility.HtmlEncode(reportRow["Url"].ToString()).Replace("\"","&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
                    var encodedUrl = HttpUtility.UrlEncode(url);
                    UriUtilities.Create(url);

                    var id = Convert.ToInt32(reportRow["Id"]);
                    table.Append(string.Format("<tr data-id=\"{0}\">", id));
                    // Id and UrlHash are carried on the row but not shown as cells. Id already
                    // appears as data-id.
                    foreach (var key in reportRow.Keys)
                    {
                        try
                        {
                            if (key == "Id" || key == "UrlHash")
                            {
                                continue;
                            }
                            dynamic dataObject = reportRow[key];
                            // A null value makes GetType throw. The inner catch then drops that
                            // cell, so null values produce no td at all.
                            var dataType = dataObject.GetType();

                            var value = dataObject.ToString();
                         
                            
                            if (key == "RowNumber")
                            {
                                table.Append("<td class=\"collapsing\">" + rowNumber + "</td>");
                                continue;
                            }
                            if (key == "Url")
                            {
                                table.Append("<td class=\"first-column url url-column\" width=\"500\">");
                                table.Append("<div class=\"contain\">");
                                table.Append(
                                    "<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");
                                table.Append("<span class=\"row-url\" title=\"" + url + "\">");
                                // The visible text is cut to 100 characters of the encoded URL.
                                // The full encoded URL stays in the title tooltip.
                                if (url.Length < 100)
                                {
                                    table.Append(url);
                                }
                                else
                                {
                                    table.Append(url.Substring(0, 100));
                                }

                                table.Append("</span>");
                                table.Append("</div>");
                                table.Append("</td>");
                                continue;
                            }

                            // A key with no matching extraction name is treated as a plain column.
                            // Its value is HTML-encoded and cut to 60 characters, so "u" columns
                            // fall through to this branch.
                            var setting = extractions.FirstOrDefault(c => c.ColumnHeader == key);
                            if (setting == null)
                            {
                                var encodedValue = HttpUtility.HtmlEncode(value);
                                if (encodedValue.Length > 60)
                                {
                                    table.Append("<td>" + encodedValue.Substring(0, 60));
                                    table.Append("</td>");
                                }
                                else
                                {
                                    table.Append("<td>" + encodedValue + "</td>");
                                }
                                continue;
                            }
                            // Extraction cells are formatted by operation. The literal "Not Set"
                            // becomes "Not Found". Hyperlink and Image values are encoded in full
                            // without truncation. Exists shows "Exists" only for the string "1";
                            // any other value, such as "0", shows "Not Found".
                            switch (setting.Operation)
                            {
                                case Dalrotix.Common.Configuration.ContentExtractionOperation.Hyperlink:
                                    if (value == "Not Set")
                                    {
                                        table.Append("<td>Not Found</td>");
                                    }
                                    else
                                    {
                                        table.Append("<td>" + HttpUtility.HtmlEncode(value) + "</td>");
                                    }
                                    break;

                                case Dalrotix.Common.Configuration.ContentExtractionOperation.Image:
                                    if (value == "Not Set")
                                    {
                                        table.Append("<td>Not Found</td>");
                                    }
                                    else
                                    {
                                        table.Append("<td>" + HttpUtility.HtmlEncode(value) + "</td>");
                                    }
                                    break;

                                case Dalrotix.Common.Configuration.ContentExtractionOperation.Exists:
                                    if (value == "1")
                                    {
                                        table.Append("<td>Exists</td>");
                                    }
                                    else
                                    {
                                        table.Append("<td>Not Found</td>");
                                    }
                                    break;

                                default:
                                    if (value == "Not Set")
                                    {
                                        table.Append("<td>Not Found</td>");
                                        // Because nothing follows the switch, this continue
                                        // behaves the same as a break. Both move on to the next
                                        // key.
                                        continue;
                                    }

                                    var encodedValue = HttpUtility.HtmlEncode(value);
                                    if (encodedValue.Length > 60)
                                    {
                                        table.Append("<td>" + encodedValue.Substring(0, 60));
                                        table.Append("</td>");
                                    }
                                    else
                                    {
                                        table.Append("<td>" + encodedValue + "</td>");
                                    }
                                    break;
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
        /// Returns the query-builder filter definitions built from the crawl and its extraction
        /// summaries. Any exception is swallowed and the JSON value false is returned instead, so
        /// the client must handle both shapes.
        /// </summary>
        private Response CreateQueryBuilderFilters(object o)
        {
            try
            {
                var request = this.Bind<ContentExtractionExplorerRequest>();
                var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

                var extractedContentSummaries = ProcessDatabaseSession
                    .Query(new ContentExtractionDataAggregateQuery());

                var filters = ContentExtractionQueryBuilderFilters.Build(websiteAuditCrawl, extractedContentSummaries);

                return Response.AsJson(filters);
                
            }
            catch
            {
            }

            return Response.AsJson(false);
        }

        /// <summary>
        /// Reports only the total match count for the current rule, predicates and sort. An
        /// exception or a query error both yield Total 0 rather than an error response.
        /// </summary>
        public Response QueryCount(object o)
        {
            var total = 0;
            try
            {
                var request = this.Bind<ContentExtractionExplorerRequest>();
                // A page size of 1 keeps the fetched page as small as possible, because only Total
                // is read from the results.
                request.PageIndex = 1;
                request.PageSize = 1;

                var websiteAuditCrawl = this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

                var extractedContentSummaries = ProcessDatabaseSession
                    .Query(new ContentExtractionDataAggregateQuery());

                var extractedContentSettings = websiteAuditCrawl.Settings.ContentExtractionItems;
                // Only ColumnHeader is copied here. Format and Operation matter only when cells
                // are rendered, which this handler never does.
                foreach (var result in extractedContentSummaries)
                {
                    var extractedContentSetting = extractedContentSettings.First(c => c.KeyHash == result.KeyHash);
                    result.ColumnHeader = extractedContentSetting.Name;
                }

                var contentExtractionQueryResults = GetQueryResults(extractedContentSummaries, request, websiteAuditCrawl);
                if (contentExtractionQueryResults.Error.IsNullOrEmpty())
                {
                    total = contentExtractionQueryResults.Total;
                }
            }
            catch
            {
                
            }

            return Response.AsJson(new
            {
                Total = total
            });
        }

        /// <summary>
        /// Builds the settings, runs the paged query with the request's PageNumber and PageSize,
        /// and attaches the settings to the results. A null result is returned as is. Query's Error
        /// check then throws on it and ends in that handler's catch.
        /// </summary>
        internal ContentExtractionQueryResults GetQueryResults(List<ExtractedContentSummary> extractedContentSummaries, ContentExtractionExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var querySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl, ProcessDatabaseSession);
            var contentExtractionQueryResults = ProcessDatabaseSession.Query(new ContentExtractionQuery(websiteAuditCrawl, extractedContentSummaries, querySettings, explorerRequest.PageNumber, explorerRequest.PageSize));

            if (contentExtractionQueryResults != null)
            {
                contentExtractionQueryResults.Settings = querySettings;
            }

            return contentExtractionQueryResults;
        }

        /// <summary>
        /// Translates the request into query settings: an optional rule, the predicates, sorts with
        /// a default, and either the named columns or every extracted-value column. It is static
        /// and takes the session as a parameter, so it can be called outside a request handler.
        /// </summary>
        public static ContentExtractionQuerySettings GetReportQuerySettings(ContentExtractionExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl,  ProcessDatabaseSession processDatabaseSession)
        {
            var settings = new ContentExtractionQuerySettings(websiteAuditCrawl);

            // Rule
            if (explorerRequest.Rule != null)
            {
                settings.AddRule(explorerRequest.Rule);
            }

            // Predicates
            settings.AddPredicates(explorerRequest.Predicates);

            // If no sort is given, the default u.Url ascending is written back into the request
            // itself, not just into the settings. Because of this, Query later finds that sort in
            // request.Sort and marks the u.Url header as sorted ascending.
            if (!explorerRequest.Sort.HasItems())
            {
                explorerRequest.Sort = new List<Sort>
                {
                    new Sort {Field = "u.Url", Operator = SortOperator.Asc}
                };
            }

            settings.AddSorts(explorerRequest.Sort);

            // Columns
            if (explorerRequest.Columns.HasItems())
            {
                settings.AddColumnsByName(explorerRequest.Columns);
            }
            else
            {
                // This loop reads ColumnHeader straight from a fresh summary query. It does not
                // copy names from the crawl settings by KeyHash the way the other handlers do.
                var extractedContentSummaries = processDatabaseSession
                    .Query(new ContentExtractionDataAggregateQuery());

                var counter = 0;
                foreach (var config in extractedContentSummaries)
                {
                    if (config.Columns == 1)
                    {
                        counter++;
                        settings.Columns.Add(new Reports.ExplorerColumn { DisplayName = config.ColumnHeader, PropertyName = $"ced{counter}.value" });
                    }
                    else if (config.Columns > 1)
                    {
                        for (var i = 0; i < config.Columns; i++)
                        {
                            counter++;
                            settings.Columns.Add(new Reports.ExplorerColumn { DisplayName = config.ColumnHeader + $" {i + 1}", PropertyName = $"ced{counter}.value" });
                        }
                    }
                }
            }



            return settings;
        }

        /// <summary>
        /// Returns an HTML fragment of optgroup and option elements for the column picker, not
        /// JSON. There is no try/catch here, so any exception, including a missing KeyHash match,
        /// reaches Nancy unhandled.
        /// </summary>
        private Response ColumnOptions(object o)
        {
            var request = this.Bind<ContentExtractionExplorerRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Unlike the grid, which uses ReportUrlScope.All, the picker lists URL columns for
            // ReportUrlScope.Internal.
            var explorerColumnGroups = DataBuilder.ExplorerColumnsGroups<UrlResource>(websiteAuditCrawl.Id, ReportUrlScope.Internal, websiteAuditCrawl.Settings);

            var contentExtractionGroup = new ExplorerColumnGroup();
            contentExtractionGroup.Name = "Extraction Rules";
            contentExtractionGroup.Columns = new List<ExplorerColumn>();

            var extractedContentSummaries = ProcessDatabaseSession
                .Query(new ContentExtractionDataAggregateQuery());

            var extractedContentSettings = websiteAuditCrawl.Settings.ContentExtractionItems;
            foreach (var result in extractedContentSummaries)
            {
                var extractedContentSetting = extractedContentSettings.First(c => c.KeyHash == result.KeyHash);
                result.ColumnHeader = extractedContentSetting.Name;
            }

            // Option values must equal the PropertyNames that Query and GetReportQuerySettings
            // produce. That is why this counter numbers ced columns in the same way.
            var counter = 0;
            foreach (var config in extractedContentSummaries)
            {
                if (config.Columns == 1)
                {
                    counter++;
                    var column = new ExplorerColumn();
                    column.DisplayName = config.ColumnHeader;
                    column.PropertyName = $"ced{counter}.value";
                    contentExtractionGroup.Columns.Add(column);
                }
                else if (config.Columns > 1)
                {
                    for (var i = 0; i < config.Columns; i++)
                    {
                        counter++;
                        var column = new ExplorerColumn();
                        column.DisplayName = config.ColumnHeader + $" {i + 1}";
                        column.PropertyName = $"ced{counter}.value";
                        contentExtractionGroup.Columns.Add(column);
                    }
                }
            }


            // The groups are copied into a new list so the Insert below does not change the
            // collection DataBuilder returned. Insert at index 1 puts "Extraction Rules" second,
            // and it throws if DataBuilder returned no groups.
            var explorerColumns = explorerColumnGroups.ToArray().ToList();
            explorerColumns.Insert(1, contentExtractionGroup);
            var options = new StringBuilder();

            foreach (var explorerColumn in explorerColumns)
            {
                options.Append("<optgroup label=\"" + explorerColumn.Name + "\">");
                // Options are sorted by display name within each group, so the numbered extraction
                // columns appear alphabetically rather than in ced order. For example, "Price 10"
                // sorts before "Price 2".
                foreach (var column in explorerColumn.Columns.OrderBy(c => c.DisplayName))
                {
                    // The URL column and the HTTP status column are never offered. The empty
                    // if-branch skips HttpStatus the same way the continue skips Url.
                    if (explorerColumn.Name == "URL" && column.PropertyName == "Url")
                    {
                        continue;
                    }
                    if (explorerColumn.Name == "HTTP Response" && column.PropertyName == "HttpStatus")
                    {
                    }
                    else
                    {
                        options.Append("<option value=\"" + column.PropertyName + "\">" + column.DisplayName +
                                       "</option>");
                    }
                }
                options.Append("</optgroup>");
            }

            return Response.AsHtml(options.ToString());
        }
    }
}
