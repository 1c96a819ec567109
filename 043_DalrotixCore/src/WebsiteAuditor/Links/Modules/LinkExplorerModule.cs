/*
 * Serves the link explorer's POST endpoints. Each handler binds a request, resolves the crawl
 * through the base-class helper, and then acts on it. The query path runs through GetQueryResults
 * and GetReportQuerySettings, which build LinkQuerySettings and run a LinkQuery on
 * ProcessDatabaseSession. Query turns the results into a full HTML table, with a sortable header
 * and rows from BuildTableRows, and returns it as JSON together with the total and the selected
 * column property names. QueryCount runs the same query but returns only the total.
 * CreateQueryBuilderFilters returns the filter definitions. Failures come back as JSON with status
 * 200, never as an HTTP error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Nancy;
using Nancy.Json;
using Nancy.ModelBinding;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using ExplorerRequest = Dalrotix.Core.WebsiteAuditor.Models.Requests.ExplorerRequest;

namespace Dalrotix.Core.WebsiteAuditor.Links.Modules
{
	/// <summary>
	/// Nancy module whose routes are registered in the constructor; the database session and logger
	/// are handed to BaseModule together with the "LinkExplorer" name.
	/// </summary>
	internal class LinkExplorerModule : BaseModule
    {
        /// <summary>
        /// Raises Nancy's static JSON length limit to Int32.MaxValue, because Query returns the
        /// whole rendered table as one JSON string and a large page would otherwise fail to
        /// serialize.
        /// </summary>
        public LinkExplorerModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "LinkExplorer")
        {
            JsonSettings.MaxJsonLength = Int32.MaxValue;
            // Each route maps straight to a handler method; the dynamic route parameter is not
            // read by any of them.
            Post["Query"] = Query;
            Post["QueryCount"] = QueryCount;
            Post["CreateQueryBuilderFilters"] = CreateQueryBuilderFilters;
        }

        /// <summary>
        /// Returns {results: n}; n is left at 0 when the query reports an error or when any step,
        /// binding included, throws.
        /// </summary>
        public Response QueryCount(dynamic o)
        {
			var count = 0;

            try
            {
                var explorerRequest = this.Bind<LinkExplorerRequest>();
                // Only results.Total is read here, so the page size is cut to 1 to keep the
                // fetched rows to a minimum.
                explorerRequest.PageIndex = 1;
                explorerRequest.PageSize = 1;

                var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

                var results = GetQueryResults(explorerRequest, websiteAuditCrawl);

                // The total is taken only when no error is reported; otherwise the response still
                // says 0.
                if (results.Error.IsNullOrEmpty())
                {
                    count = results.Total;
                }
            }
            catch (Exception e)
            {
                
            }
            
            return Response.AsJson(new { results = count }, HttpStatusCode.OK);
        }

        /// <summary>
        /// Binding and crawl lookup sit outside the try, so exceptions from them are not turned
        /// into the JSON error table below.
        /// </summary>
        public Response Query(dynamic o)
        {
            var explorerRequest = this.Bind<LinkExplorerRequest>();

            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            try
            {
                var results = GetQueryResults(explorerRequest, websiteAuditCrawl);

                // A query-level error is rendered as a one-cell table with the message
                // HTML-encoded, total 0 and an empty columns string, so the client can show it
                // where the grid would go.
                if (results.Error.IsNotNullOrEmpty())
                {
                    var errorResults = new
                    {
                        error = results.Error,
                        content = "<table class=\"ui celled very compact striped table data-grid\">" +
                                  "<tr>" +
                                  "<td><strong>There was an error processing your data:</strong> " + HttpUtility.HtmlEncode(results.Error)  + "</td>" +
                                  "</tr>" +
                                  "</table>",
                        total = 0,
                        columns = String.Empty
                    };

                    return Response.AsJson(errorResults, HttpStatusCode.OK);
                }

                // The column catalogue for Link under alias "l", plus a Row Number entry, is the
                // lookup used to match each result header to its property name and type.
                var columns = DataBuilder.Columns<Link>("l", ReportUrlScope.All);

                columns.Add(new Column
                {
                    DisplayName = "Row Number",
                    PropertyName = "l.RowNumber",
                    Type = typeof(int)
                });

                // The header is built from results.Headers, which holds the display names of the
                // columns the request selected.
                var table = new StringBuilder("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

                var colspan = 0;
                // The fixed "Row" header is not counted in colspan; colspan counts only the result
                // headers.
                table.Append("<th class=\"collapsing\">Row</th>");

                // The last header is compared with each column's DisplayName to add the
                // "last-column" class.
                var lastHeader = results.Headers.LastOrDefault();

	            foreach (var header in results.Headers)
                {
                    // this should never be null because we'll have queryied
                    // exactly what the user selected to display as columns
                    var column = columns.FirstOrDefault(c => c.DisplayName.ToUpper() == header.ToUpper());
					// The CSS class comes from the property name with dots replaced, so "l.Href"
					// becomes "l_Href".
					var columnClassName = column.PropertyName.Replace(".", "_");
                    var isLastColumn = lastHeader == column.DisplayName;
                    // The branches are checked in order. Href always gets the fixed 500 width,
                    // even when last. Then comes a last column ending in "Url", a last column, and
                    // any other "Url" column. The else branch is the only place that adds the URL
                    // Rank help popup.
                    if (column.PropertyName == "l.Href")
                    {
						table.Append("<th class=\"url url-column " + columnClassName + "\" width=\"500\">");
                    }
                    else if (isLastColumn && column.PropertyName.EndsWith("Url"))
                    {
						table.Append("<th class=\"url url-column " + columnClassName + " last-column\">");
                    }
                    else if (isLastColumn)
                    {
                        table.Append("<th class=\"" + columnClassName + " last-column\">");
                    }
                    else if (column.PropertyName.EndsWith("Url"))
                    {
						table.Append("<th class=\"url url-column " + columnClassName + "\">");
                    }
                    else
                    {
                        table.Append("<th class=\"" + columnClassName + "\"");
                        if (column.DisplayName.Contains("URL Rank"))
                        {
                            table.Append(" data-html=\"" + column.DisplayName + " - <a href='javascript:void(0);' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\" data-variation=\"small\"");
                        }
                        table.Append(">");
                    }

                    colspan++;

                    // An unsorted column shows a grey icon, and clicking it first requests Desc.
                    var sortIcon = "<i class=\"grey sort icon\"></i>";
                    var nextSortDirection = "Desc";
                    SortOperator? existingSortDirection = null;

                    var selectedAsc = String.Empty;
                    var selectedDesc = String.Empty;

                    if (explorerRequest.Sort.HasItems())
                    {
                        // Only the first sort entry for this property is used. Asc makes the next
                        // click Desc, and any other operator makes it Asc, so clicks toggle
                        // between the two.
                        var sort = explorerRequest.Sort.FirstOrDefault(s => s.Field == column.PropertyName);

                        if (sort != null)
                        {
                            existingSortDirection = sort.Operator;
                            switch (sort.Operator)
                            {
                                case SortOperator.Asc:
                                    selectedAsc = "selected";
                                    sortIcon = "<i class=\"black sort ascending icon\"></i>";
                                    nextSortDirection = "Desc";
                                    break;
                                default:
                                    selectedDesc = "selected";
                                    sortIcon = "<i class=\"black sort descending icon\"></i>";
                                    nextSortDirection = "Asc";
                                    break;
                            }
                        }
                    }

                    var displayName = header;
                    

                    // URL Rank headers show just "UR", while the link title keeps the full display
                    // name.
                    if (column.DisplayName.Contains("URL Rank"))
                    {
                        displayName = "UR";
                    }

                    // The header link carries data-direction and data-field, which tell the client
                    // which sort to request next for this property.
                    table.Append("<a class=\"sort\" data-direction=\"" + nextSortDirection + "\" data-field=\"" + column.PropertyName + "\" title=\"" + column.DisplayName + "\" href=\"javascript:void(0);\">" + displayName + " " + sortIcon + "</a>");
                    
                    table.Append("<div class=\"ui dropdown right icon item sort\">");
                    table.Append("<i class=\"ellipsis vertical icon\"></i>");
                    table.Append("<div class=\"menu\">");

                    // The icon family in the dropdown follows the column type: alphabet icons for
                    // string, content icons for bool, numeric icons for everything else.
                    if (column.Type == typeof(string))
                    {
                        table.Append("<a class=\"item sort " + selectedAsc +"\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + selectedDesc +"\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                    }
                    else if (column.Type == typeof(bool))
                    {
                        table.Append("<a class=\"item sort " + selectedAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + selectedDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                    }
                    else
                    {
                        table.Append("<a class=\"item sort " + selectedAsc +"\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + selectedDesc +"\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                    }

                    // "Clear Sort", sent with an empty direction, is offered only for a column
                    // that is already sorted.
                    if (existingSortDirection != null)
                    {
                        table.Append("<a class=\"item sort\" data-direction=\"\" data-field=\"" + column.PropertyName + "\"><i class=\"remove icon\"></i> Clear Sort</a>");
                    }
                    
                    table.Append("</div>");

                    table.Append("</th>");
                }

                table.Append("</tr></thead><tbody>");

                // With no items, a single row spans colspan cells (the number of result headers)
                // and shows "No URLs found.".
                if (results.Items.HasItems())
                {
                    BuildTableRows(results, table, explorerRequest, websiteAuditCrawl);
                }
                else
                {
                    table.Append("<tr>");
                    table.Append(String.Format("<td colspan=\"{0}\">", colspan));
                    table.Append("<div>No URLs found.</div>");
                    table.Append("</td>");
                    table.Append("</tr>");
                }

                table.Append("</tbody></table>");

                // On success the columns field lists the property names from the settings that
                // GetQueryResults attached to the results.
                return Response.AsJson(new
                {
                    content = table.ToString(),
                    total = results.Total,
                    columns = results.Settings.Columns.Select(c => c.PropertyName)
                }, HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                // Any exception during rendering is reported like a query error, with total 0 and
                // status 200.
                return Response.AsJson(new
                {
                    error = e.Message,
                    content = "<table class=\"ui celled very compact striped table data-grid\">" +
                              "<tr>" +
                              "<td><strong>There was an error processing your data:</strong> " + HttpUtility.HtmlEncode(e.Message) + "</td>" +
                              "</tr>" +
                              "</table>",
                    total = 0,
                    columns = string.Empty
                }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Appends one &lt;tr&gt; per result row to the shared builder. Cells follow the row
        /// dictionary's key order, minus the id and hash keys, so that order has to line up with
        /// the headers written by Query.
        /// </summary>
        private static void BuildTableRows(LinkQueryResults results, StringBuilder table, LinkExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            //query the filters
            var internalFilter = explorerRequest.Predicates.FirstOrDefault(p => p.Field == "l.IsInternal");

            string isInternal = null;
            if (internalFilter != null)
            {
                isInternal = internalFilter.Value != null && Convert.ToBoolean(internalFilter.Value) ? "true" : "false";
            }

            var quickUrl = UriUtilities.Create(websiteAuditCrawl.Url);
            var host = quickUrl.Scheme + "://" + quickUrl.Host;

            foreach (var item in results.Items)
            {
                // Everything for a row sits inside its own try, so a failure ends that row and the
                // loop goes on to the next item.
                try
                {
                    // Items that are not string-keyed dictionaries produce no markup at all.
                    if (!(item is IDictionary<string, object> row))
                    {
                        continue;
                    }


                    // These keys are read with the indexer before any markup is written for the
                    // row, so if a lookup throws, the row produces nothing.
                    var rowNumber = row["RowNumber"].ToString();
                    var hrefText = row["Href"].ToString();
                    var href = EncodeText(hrefText);
                    HttpUtility.UrlEncode(href);
                    var hrefUri = UriUtilities.Create(hrefText);

                    if (internalFilter == null)
                    {
                        isInternal = hrefText.StartsWith(host) ? "true" : "false";
                    }

                    var referringUrlText = row["ReferringUrl"].ToString();
                    var referringUrl = EncodeText(referringUrlText);
                    HttpUtility.UrlEncode(referringUrl);
                    var referringUri = UriUtilities.Create(referringUrlText);

                    // A missing or non-numeric HrefHash falls back to the 64-bit hash of the full
                    // Href URL.
                    var urlHash = row["HrefHash"];
                    if (urlHash == null || !Int64.TryParse(urlHash.ToString(), out var urlId))
                    {
                        urlId = hrefUri.ToFullUrl().GetInt64HashCode();
                    }

                    var parentUrlId = row["ParentUrlId"];
                    var pageId = row["UrlId"];
                    // can't always use url hash because some data may have been lost
                    var referringUrlHash = row["ParentUrlHash"];
                    if (referringUrlHash == null || !Int64.TryParse(referringUrlHash.ToString(), out var fromId))
                    {
                        fromId = hrefUri.ToFullUrl().GetInt64HashCode();
                    }

                    // Each row carries the encoded Href in data-url and the UrlId value in
                    // data-id.
                    table.Append(String.Format("<tr data-url='{0}' data-id=\"{1}\">", href, pageId));

                    foreach (string key in row.Keys)
                    {
                        try
                        {
                            // Id and hash keys are internal identifiers and get no cell.
                            if (key == "UrlId" || key == "Id" || key == "ParentUrlId" || key == "UrlId" || key == "HrefHash" || key == "ParentUrlHash")
                            {
                                continue;
                            }

                            var value = row[key];

                            // A null value is shown as an empty cell, so the remaining cells stay
                            // under their headers.
                            if (value == null)
                            {
                                table.Append("<td class=\"\"></td>");
                                continue;
                            }

                            var typeOfValue = value.GetType();

                            // RowNumber is written from the value read before the loop, in the
                            // narrow "collapsing" cell.
                            if (key == "RowNumber")
                            {
                                table.Append("<td class=\"collapsing\">" + rowNumber + "</td>");
                                continue;
                            }

                            var textValue = value.ToString();
                            var encodedValue = EncodeText(textValue);

                            // The Href cell's data-id is UrlId, and the ReferringUrl cell's is
                            // ParentUrlId. The visible text is cut to the first 100 characters, so
                            // a 150-character URL shows 100 while the title holds all of it.
                            if (key == "Href" || key == "ReferringUrl")
                            {
                                var url = key == "Href" ? hrefText : referringUrlText;

                                table.Append("<td class=\"url url-column\" width=\"500\" data-id=\"");
                                if (key == "ReferringUrl")
                                {
                                    table.Append(parentUrlId);
                                }
                                else 
                                {
                                    table.Append(pageId);
                                }

                                table.Append("\">");
                                    table.Append("<div class=\"contain\">");
                                        table.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");
                                        table.Append("<span class=\"row-url\" title=\"" + EncodeText(url) + "\">");
                                            if (url.Length < 100)
                                            {
                                                table.Append(EncodeText(url));
                                            }
                                            else
                                            {
                                                table.Append(EncodeText(url.Substring(0, 100)));
                                            }
                                        table.Append("</span>");
                                    table.Append("</div>");
                                table.Append("</td>");
                                continue;
                            }

                            if (!String.IsNullOrWhiteSpace(encodedValue))
                            {
                                if (encodedValue.StartsWith("https://")
                                    || encodedValue.StartsWith("http://"))
                                {
                                    table.Append("<td class=\"url-column\"><div class=\"contain\"><span title=\"" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(textValue)) + "\" class=\"truncated-url\" data-url='" + encodedValue + "'>");
                                    if (textValue.Length < 100)
                                    {
                                        table.Append(encodedValue);
                                    }
                                    else
                                    {
                                        table.Append(EncodeText(textValue.Substring(0, 100)));
                                    }
                                    table.Append("</span></div></td>");
                                    continue;
                                }
                            }

                            // Anchor text links to the anchor-text explorer, passing the internal
                            // flag and the text URL-encoded and then HTML-encoded for the
                            // attribute.
                            if (key == "AnchorText")
                            {
                                table.Append("<td>");
                                table.Append("<a class=\"black\" href='#/reports/anchor-text-explorer?filter=-1&internal=" + isInternal + "&anchorText=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(textValue)) + "'>");
                                
                                // Past 85 characters the cell shows the first 85 followed by
                                // "...", and the full encoded text goes in data-content for the
                                // popup.
                                if (textValue.Length > 85)
                                {
                                    var shortened = textValue.Substring(0, 85);

                                    var content = "<span class=\"ui flowing\" data-content=\"" + encodedValue + "\">" +
                                                  "<i class=\"unhide icon\"></i>" +
                                                  EncodeText(shortened) + "..." +
                                                  "</span>";
                                    
                                    table.Append(content ?? "");
                                }
                                else
                                {
                                    table.Append(encodedValue ?? "");
                                }
                                
                                table.Append("</a></td>");
                                
                                continue; 
                            }
                            
                            // Any key containing "UrlRank" is written as plain encoded text,
                            // before the "Not Set" check below.
                            if (key.Contains("UrlRank"))
                            {
                                table.Append("<td class=\"\">" + encodedValue + "</td>");
                                continue;
                            }

                            // For the four flag keys "Not Set" is shown as "No"; for every other
                            // key it is shown as is.
                            if (encodedValue == "Not Set")
                            {
                                if (key == "IsSponsored" || key == "IsNofollow" || key == "IsUgc" || key == "IsImage")
                                {
                                    table.Append("<td class=\"\">No</td>");
                                    continue;
                                }
                                table.Append("<td class=\"\">Not Set</td>");
                                continue;
                            }

                            // All remaining values are written HTML-encoded, with braces turned
                            // into entities by EncodeText.
                            table.Append("<td class=\"\">" + encodedValue + "</td>");
                        }
                        catch (Exception e)
                        {

                        }
                    }

                    table.Append("</tr>");
                }
                catch (Exception e)
                {
                    
                }
            }
        }

        private static string EncodeText(string value)
        {
            // The value is HTML-encoded first, and then curly braces are turned into numeric
            // entities, so no literal brace reaches the markup. For example, "a{b}" becomes
            // "a&#123;b&#125;". A null input gives an empty string.
            return (HttpUtility.HtmlEncode(value) ?? String.Empty).Replace("{", "&#123;").Replace("}", "&#125;");
        }

        /// <summary>
        /// Binds the request and resolves the crawl, but the filters come from
        /// LinkQueryBuilderFilters.Build() with no input. On any exception the body is the JSON
        /// value false.
        /// </summary>
        private Response CreateQueryBuilderFilters(dynamic o)
        {
            try
            {
                var explorerRequest = this.Bind<ExplorerRequest>();

                var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

                var queryFilters = LinkQueryBuilderFilters.Build();

                return Response.AsJson(queryFilters, HttpStatusCode.OK);

            }
            catch (Exception e)
            {
                
            }
            
            return Response.AsJson(false, HttpStatusCode.OK);
        }

	    /// <summary>
	    /// Builds the settings, runs one page of LinkQuery on ProcessDatabaseSession, and attaches
	    /// the settings to the results, which Query later reads for the column list. A null result
	    /// is returned as is.
	    /// </summary>
	    internal LinkQueryResults GetQueryResults(LinkExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var querySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            var results = ProcessDatabaseSession.Query(new LinkQuery(querySettings, explorerRequest.PageNumber, explorerRequest.PageSize));

            if (results != null)
            {
                results.Settings = querySettings;
            }

            return results;
        }

        /// <summary>
        /// Order of steps: the optional rule, then the predicates, then the sorts (with a default
        /// when none were given), then distinct, then the named columns.
        /// </summary>
        public static LinkQuerySettings GetReportQuerySettings(LinkExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var querySettings = new LinkQuerySettings(websiteAuditCrawl);

            if (explorerRequest.Rule != null)
            {
                querySettings.AddRule(explorerRequest.Rule);
            }

            querySettings.AddPredicates(explorerRequest.Predicates);

            // The default sort, ReferringUrl ascending, is written back into the request itself.
            // That is why Query, which renders the header after this runs, marks the ReferringUrl
            // column as sorted ascending even though the client sent no sort.
            if (!explorerRequest.Sort.HasItems())
            {
                explorerRequest.Sort = new List<Core.Reports.Sort>
                {
                    new Core.Reports.Sort
                    {
                        Field = "l.ReferringUrl",
                        Operator = SortOperator.Asc
                    }
                };
            }

            querySettings.AddSorts(explorerRequest.Sort);
            querySettings.Distinct = explorerRequest.Distinct;

            querySettings.AddColumnsByName(explorerRequest.Columns);

            return querySettings;
        }
    }
}
