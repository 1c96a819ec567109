/*
 * Serves the structured-data explorer of a website-audit crawl as a set of Nancy routes. The
 * routes read either a crawl id from the query string or a bound request body, and each opens the
 * crawl's database through GetWebsiteAuditCrawlAndCreateDatabaseSession before querying
 * ProcessDatabaseSession, so that call must come first. Query and QueryCount both go through
 * GetQueryResults, which turns the request into query settings via GetReportQuerySettings. Query
 * then renders the table header and rows as HTML on the server and returns them inside JSON. The
 * other routes return aggregate JSON, column option markup, filter definitions or the per-URL
 * structured-data view.
 */
namespace Dalrotix.Core.StructuredData.Modules
{
    #region using directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Web;

    using AutoMapper;

    using global::Nancy;
    using global::Nancy.Json;
    using global::Nancy.ModelBinding;

    using Dalrotix.Common.Extensions.Collections;
    using static Dalrotix.Common.Extensions.Enumerations;
    using Dalrotix.Core.Data;
    using Dalrotix.Core.Nancy;
    using Dalrotix.Core.QueryBuilder;
    using Dalrotix.Core.Reports;
    using Dalrotix.Core.Reports.Columns;
    using Dalrotix.Core.Reports.Queries;
    using Dalrotix.Core.StructuredData.Queries;
    using Dalrotix.Core.StructuredData.Requests;
    using Dalrotix.Core.Utilities;
    using Dalrotix.Core.WebsiteAuditor;
    using Dalrotix.Core.WebsiteAuditor.Urls;
    using Dalrotix.StructuredData;
    using Dalrotix.StructuredData.Schema;

    #endregion

    /// <summary>
    /// Nancy module whose handlers build HTML fragments and JSON for the structured-data report
    /// screens of one crawl.
    /// </summary>
    internal class StructuredDataReportModule : BaseModule
    {
        #region Constructors and Destructors

        /// <summary>
        /// Passes "StructuredDataReport" to the base module, raises Nancy's static JSON length
        /// limit and maps each handler to its route name.
        /// </summary>
        public StructuredDataReportModule(
            Application application, 
            MainDatabaseSession mainDatabaseSession, 
            Logging.ILogger logger)
            : base(mainDatabaseSession, logger, "StructuredDataReport")
        {
            // We need the max JSON length increased.
            JsonSettings.MaxJsonLength = Int32.MaxValue;

            // Set the fields.
            _application = application;

            // GET routes take the crawl id from the query string. The POST routes below bind their
            // input from the request body.
            Get["Errors"] = Errors;
            Get["GoogleTypes"] = GoogleTypes;
            Get["SchemaTypes"] = SchemaTypes;

            Post["GetUrlStructuredData"] = GetUrlStructuredData;
            Post["Query"] = Query;
            Post["QueryCount"] = QueryCount;
            Post["CreateQueryBuilderFilters"] = CreateQueryBuilderFilters;

            Post["ColumnOptions"] = ColumnOptions;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns optgroup/option markup for the column picker, with one optgroup per column group
        /// and options sorted by display name. The option value is the property name and the text
        /// is the display name.
        /// </summary>
        private Response ColumnOptions(dynamic o)
        {
            var request = this.Bind<StructuredDataExplorerRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var outputHtml = new StringBuilder();

            List<ExplorerColumnGroup> groups;
            // The lock object is static, so every module instance waits here and only one
            // ExplorerColumnsGroups call runs at a time in the process.
            lock (columnLocker)
            {
                groups = DataBuilder.ExplorerColumnsGroups<UrlResource>(crawl.Id, ReportUrlScope.Internal, crawl.Settings);
            }

            foreach (var group in groups)
            {
                outputHtml.Append("<optgroup label=\"" + group.Name + "\">");

                // Column lists are ordered here by DisplayName, whatever order the group returns
                // them in.
                foreach (var item in group.Columns.OrderBy(i => i.DisplayName))
                {
                    // Don't allow the URL or HTTP Response down in the options - it's already there at the top.
                    if ((@group.Name == "URL" && item.PropertyName == "Url")
                        || (@group.Name == "HTTP Response" && item.PropertyName == "HttpStatus"))
                    {
                        continue;
                    }

                    outputHtml.Append("<option value=\"" + item.PropertyName + "\">" + item.DisplayName + "</option>");
                }

                outputHtml.Append("</optgroup>");
            }

            return this.Response.AsHtml(outputHtml.ToString());
        }

        /// <summary>
        /// Shared lock that serializes column-group building in ColumnOptions across all requests.
        /// </summary>
        private static object columnLocker = new object();

        /// <summary>
        /// Runs the explorer query for one page and returns JSON holding the rendered table markup,
        /// the total row count and the selected column property names. When the results carry an
        /// error, the error text is placed inside a one-cell table and rows is 0. Any exception
        /// gives an empty table, 0 rows and empty columns.
        /// </summary>
        public Response Query(dynamic o)
        {
            var explorerRequest = this.Bind<StructuredDataExplorerRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            try
            {
                // GetReportQuerySettings, called inside this method, puts a default u.Url
                // ascending sort on explorerRequest.Sort when none is sent, so the header code
                // below shows the URL column as sorted.
                var queryResults = GetQueryResults(explorerRequest, crawl);

                // Return data for every row and column.
                if (queryResults.Error.IsNotNullOrEmpty())
                {
                    return this.Response.AsJson(new
                    {
                        error = queryResults.Error,
                        table = "<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> " + queryResults.Error + "</td></tr></table>",
                        rows = 0,
                        columns = ""
                    }); 
                }

                // Holds every column the results could contain, used only to map result headers
                // back to property names and types. URL columns use alias "u". Entity mode adds
                // "sdo" columns and any other mode adds "sdp" columns.
                var columns = new List<Dalrotix.Core.Reports.Column>();

                // Get all the available columns.
                var urlColumns = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);
                columns.AddRange(urlColumns);

                if (explorerRequest.ExplorerType == StructuredDataExplorerType.Entity)
                {
                    var structuredDataColumns = DataBuilder.Columns<StructuredDataObject>("sdo", ReportUrlScope.All);
                    columns.AddRange(structuredDataColumns);
                }
                else
                {
                    var structuredDataColumns = DataBuilder.Columns<StructuredDataProperty>("sdp", ReportUrlScope.All);
                    columns.AddRange(structuredDataColumns);
                }

                // Build the table headers
                var table = new StringBuilder();
                table.Append("<table class=\"ui celled very compact striped table data-grid\"><thead><tr>");

                var columnCount = 0;
                // Compared with column.DisplayName using exact case below, while the column lookup
                // itself ignores case.
                var lastHeader = queryResults.Headers.LastOrDefault();

                table.Append("<th class=\"collapsing\">Row</th>");
                foreach (var header in queryResults.Headers)
                {
                    // Headers are matched to columns by display name, ignoring case. A header with
                    // no matching column gets no th and is not counted in columnCount.
                    var column = columns.FirstOrDefault(c => c.DisplayName.ToUpper() == header.ToUpper());

                    if (column == null)
                    {
                        continue;
                    }

                    // Dots become underscores so the property can be used as a CSS class, e.g.
                    // "u.Url" becomes "u_Url".
                    var lowerProperty = column.PropertyName.Replace(".", "_");
                    var isLast = lastHeader == column.DisplayName;

                    // The branches are checked in order. u.Url always gets the fixed-width
                    // first-column style, even when it is last, and the "URL Rank" popup is added
                    // only in the final branch.
                    if (column.PropertyName == "u.Url")
                    {
                        table.Append("<th class=\"first-column url url-column " + lowerProperty + "\" width=\"500\">");
                    }
                    else if (isLast && column.PropertyName.EndsWith("Url"))
                    {
                        table.Append("<th class=\"url url-column " + lowerProperty + " last-column\">");
                    }
                    else if (isLast)
                    {
                        table.Append("<th class=\"" + lowerProperty + " last-column\">");
                    }
                    else if (column.PropertyName.EndsWith("Url"))
                    {
                        table.Append("<th class=\"url url-column " + lowerProperty + "\">");
                    }
                    else
                    {
                        table.Append("<th class=\"" + lowerProperty + "\"");

                        if (column.DisplayName.Contains("URL Rank"))
                        {
                            table.Append(" data-html=\"" + column.DisplayName + " - <a href='javascript:void(0);' onclick='openUrlRankLearnMoreUrl()'>learn more</a>\"");
                            table.Append(" data-variation=\"small\"");
                        }

                        table.Append(">");
                    }

                    columnCount++;

                    var fieldHeaderIcon = "<i class=\"grey sort icon\"></i>";
                    // The header link asks for the next direction. An unsorted column offers Desc,
                    // an ascending column offers Desc and a descending column offers Asc.
                    var connectNextSortOrder = "Desc";
                    SortOperator? currentSortOrder = null;

                    var classAsc = string.Empty;
                    var classDesc = string.Empty;

                    // Only the first sort entry whose Field equals this column's property name is
                    // used. Any operator other than Asc is treated as descending.
                    if (explorerRequest.Sort.HasItems())
                    {
                        var sortSettings = explorerRequest.Sort.FirstOrDefault(s => s.Field == column.PropertyName);
                        if (sortSettings != null)
                        {
                            currentSortOrder = sortSettings.Operator;

                            if (sortSettings.Operator == SortOperator.Asc)
                            {
                                classAsc = "selected";
                                fieldHeaderIcon = "<i class=\"black sort ascending icon\"></i>";
                                connectNextSortOrder = "Desc";
                            }
                            else
                            {
                                classDesc = "selected";
                                fieldHeaderIcon = "<i class=\"black sort descending icon\"></i>";
                                connectNextSortOrder = "Asc";
                            }
                        }
                    }
                    
                    // Connect to the column.
                    table.Append("<a class=\"sort\" data-direction=\"" + connectNextSortOrder + "\" data-field=\"" + column.PropertyName + "\" title=\"" + column.DisplayName + "\" href=\"javascript:void(0);\">" + header + " " + fieldHeaderIcon + "</a>");

                    // Drop down
                    table.Append("<div class=\"ui dropdown right icon item sort\">");
                    table.Append("<i class=\"ellipsis vertical icon\"></i>");
                    table.Append("<div class=\"menu\">");

                    // The column type only picks the icon set. Strings get alphabet icons, bools
                    // get content icons and every other type gets numeric icons.
                    if (column.Type == typeof(string))
                    {
                        table.Append("<a class=\"item sort " + classAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + classDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort alphabet descending icon\"></i> Sort Descending</a>");
                    }
                    else if (column.Type == typeof(bool))
                    {
                        table.Append("<a class=\"item sort " + classAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + classDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort content descending icon\"></i> Sort Descending</a>");
                    }
                    else
                    {
                        table.Append("<a class=\"item sort " + classAsc + "\" data-direction=\"Asc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric ascending icon\"></i> Sort Ascending</a>");
                        table.Append("<a class=\"item sort " + classDesc + "\" data-direction=\"Desc\" data-field=\"" + column.PropertyName + "\"><i class=\"sort numeric descending icon\"></i> Sort Descending</a>");
                    }

                    // Clear Sort is offered only when the column is in the current sort, and it
                    // sends an empty direction.
                    if (currentSortOrder != null)
                    {
                        table.Append("<a class=\"item sort\" data-direction=\"\" data-field=\"" + column.PropertyName + "\"><i class=\"remove icon\"></i> Clear Sort</a>");
                    }

                    table.Append("</div>");

                    table.Append("</th>");
                }

                table.Append("</tr></thead><tbody>");

                // Row rendering depends on the same result items. When there are none, one
                // placeholder row is written instead.
                if (queryResults.Items.HasItems())
                {
                    BuildTableRows(queryResults, table, explorerRequest, crawl);
                }
                else
                {
                    // No URLs found.
                    table.Append("<tr>");
                    // columnCount counts only matched header columns. The leading Row column is
                    // not included, so the placeholder spans one column fewer than the header.
                    table.Append($"<td colspan=\"{columnCount}\">");
                    table.Append("No URLs found.");
                    table.Append("</td>");
                    table.Append("</tr>");
                }

                table.Append("</tbody></table>");

                // columns comes from the settings that GetQueryResults attaches to the results, so
                // it reflects the requested column names and not the rendered headers.
                return this.Response.AsJson(new
                {
                    table = table.ToString(),
                    rows = queryResults.Total,
                    columns = queryResults.Settings.Columns.Select(c => c.PropertyName)
                });                
            }
            catch(Exception ex)
            {
                // It's OK - just don't display anything.
                return this.Response.AsJson(new { table = "", rows = 0, columns = "" });
            }
        }

        /// <summary>
        /// Appends one tr per result item, writing a cell for each dictionary key except Id,
        /// UrlHash and AutoEntityId, formatted by key name. A row that throws is dropped. A cell
        /// that throws is left out, so that row ends up one cell shorter.
        /// </summary>
        private static void BuildTableRows(StructuredDataQueryResults results, StringBuilder table, StructuredDataExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            // Sort out some errors
            var ignoreErrors = new Dictionary<string, int>();
            var ignoreReadableErrors = new Dictionary<string, string>();
            // Builds two lookups from the ErrorType enum, both keyed by member name. One maps to
            // the numeric value and one to the description text. The Error cell matches against
            // these lookups.
            foreach (ErrorType error in Enum.GetValues(typeof(ErrorType)))
            {
                var enumName = error.ToString();
                ignoreReadableErrors.Add(enumName, error.DescriptionAttr());
                ignoreErrors.Add(enumName, (int)error);
            }

            foreach (var item in results.Items)
            {
                try
                {
                    // Result items come back as dynamic objects and are read as key/value
                    // dictionaries. Anything else is skipped.
                    var row = item as IDictionary<string, object>;
                    if (row == null)
                    {
                        continue;
                    }

                    // RowNumber, Url and Id are read before the tr is opened. If any of them is
                    // missing, the outer catch drops the whole row without leaving partial markup.
                    var rowNumber = row["RowNumber"].ToString();
                    var displayUrl = row["Url"].ToString()
                        .Replace("\"", "&#34;")
                        .Replace("{", "&#123;")
                        .Replace("}", "&#125;");
                    var encodedUrl = HttpUtility.UrlEncode(displayUrl);

                    var fullyqualifiedUri = UriUtilities.Create(displayUrl);

                    var id = Convert.ToInt32(row["Id"]);

                    // AutoEntityId counts only in Entity mode and only when its value is exactly
                    // "Yes". It makes the EntityId cell show "Not Found".
                    var autoEntityId = false;
                    if (explorerRequest.ExplorerType == StructuredDataExplorerType.Entity && row.ContainsKey("AutoEntityId"))
                    {
                        autoEntityId = row["AutoEntityId"].ToString() == "Yes";
                    }

                    // The row carries its Id so the client can identify it. The Id key itself is
                    // not shown as a cell.
                    table.Append($"<tr data-id=\"{id}\">");

                    foreach (var header in row.Keys)
                    {
                        try
                        {
                            if (header == "Id" || header == "UrlHash" || header == "AutoEntityId")
                            {
                                continue;
                            }

                            var currentItem = row[header];
                            var t = currentItem?.GetType();
                            var rowItem = currentItem?.ToString() ?? string.Empty;

                            if (header == "RowNumber")
                            {
                                table.Append("<td class=\"collapsing\">" + rowNumber + "</td>");
                                continue;
                            }

                            if (header == "Url")
                            {
                                table.Append("<td class=\"first-column url url-column\" width=\"500\">");
                                table.Append("<div class=\"contain\">");

                                table.Append("<a class=\"context-menu-link\"><span class=\"ui basic horizontal icon label context-menu-link\"><i class=\"sidebar icon context-menu-link\"></i></span></a>");

                                // The Structured Data view button is shown unless the request is
                                // in NotIn mode.
                                if (!explorerRequest.NotIn)
                                {
                                    table.Append("<a class=\"structured-data-view\"><span class=\"ui blue horizontal icon label\"><i class=\"fas fa-eye icon\"></i> Structured Data</span></a>");
                                }

                                var rawUrl = row["Url"].ToString();
                                table.Append("<span class=\"row-url\" title=\"" + HttpUtility.HtmlEncode(rawUrl).Replace("{", "&#123;").Replace("}", "&#125;") + "\">");
                                // The title keeps the full encoded URL, while the visible text is
                                // capped. A 150-character URL shows its first 100 characters plus
                                // "...". Any length of 100 or more takes the capped branch.
                                if (rawUrl.Length < 100)
                                {
                                    table.Append(HttpUtility.HtmlEncode(rawUrl).Replace("{", "&#123;").Replace("}", "&#125;"));
                                }
                                else
                                {
                                    table.Append(HttpUtility.HtmlEncode(rawUrl.Substring(0, 100)).Replace("{", "&#123;").Replace("}", "&#125;"));
                                    table.Append("...");
                                }
                                table.Append("</span>");
                                table.Append("</div>");
                                table.Append("</td>");
                                continue;
                            }

                            if (header == "Name")
                            {
                                // Check to see if the name is a 'thing', and if so we turn it into link.
                                var prop = SchemaRepository.GetProperty(rowItem);

                                // A Name is shown as an external schema.org link when
                                // SchemaRepository knows it as a property. Otherwise it is shown
                                // as encoded text.
                                if (prop != null)
                                {
                                    table.Append($"<td><a class=\"external-link\" data-link-url=\"https://schema.org/{HttpUtility.HtmlEncode(rowItem)}\">{HttpUtility.HtmlEncode(rowItem)}</a></td>");
                                    continue;
                                }
                                else
                                {
                                    table.Append($"<td>{HttpUtility.HtmlEncode(rowItem)}</td>");
                                    continue;
                                }
                            }

                            if (header == "EntityId")
                            {
                                // If we have auto-type entity Id then don't display that it is one.
                                if (autoEntityId)
                                {
                                    // The EntityId value is hidden when the row marks it as an
                                    // automatically assigned id.
                                    table.Append($"<td>Not Found</td>");
                                }
                                else
                                {
                                    table.Append($"<td>{HttpUtility.HtmlEncode(rowItem)}</td>");                                    
                                }
                                continue;
                            }

                            if (header == "Format")
                            {
                                // Any format starting with "Json", ignoring case, is shown as
                                // "JSON-LD". Other formats are shown as encoded text.
                                if (rowItem.StartsWith("Json", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    table.Append($"<td>JSON-LD</td>");
                                }
                                else
                                {
                                    table.Append($"<td>{HttpUtility.HtmlEncode(rowItem)}</td>");
                                }
                                continue;
                            }

                            if (header == "Error")
                            {
                                // Spaces are removed so a readable error such as "Some Error" can
                                // match the enum member name "SomeError".
                                var errMatchName = rowItem.Replace(" ", string.Empty);

                                if (ignoreErrors.ContainsKey(errMatchName))
                                {
                                    var eCode = ignoreErrors[errMatchName];

                                    // Codes below 200 link to the schema-validation help page and
                                    // get the html5 icon. All other codes link to the Google
                                    // search-features help page and get the google icon. The error
                                    // code is used as the page anchor.
                                    if (eCode < 200)
                                    {
                                        table.Append(
                                            $"<td><i class=\"html5 icon\"></i> <a class=\"external-link\" data-link-url=\"https://help.example/documentation/structured-data/schema-validation/?utm_source=app&utm_medium=help#{eCode}\">{ignoreReadableErrors[errMatchName]}</a></td>");
                                    }
                                    else
                                    {
                                        table.Append(
                                            $"<td><i class=\"google icon\"></i> <a class=\"external-link\" data-link-url=\"https://help.example/documentation/structured-data/google-search-features-validation/?utm_source=app&utm_medium=help#{eCode}\">{ignoreReadableErrors[errMatchName]}</a></td>");
                                    }

                                    continue;
                                }
                                else if (rowItem.IsNullOrEmpty())
                                {
                                    // An empty error shows "None". A non-empty error that matches
                                    // no enum member does not continue here and falls through to
                                    // the generic cell below.
                                    table.Append("<td>None</td>");
                                    continue;
                                }
                            }

                            if (header == "SchemaType")
                            {
                                // Splits a combined type path into classes after removing spaces,
                                // e.g. "Product / Offer" becomes ["Product", "Offer"]. Each known
                                // class becomes a link and the parts are joined with "/", with the
                                // trailing slash trimmed.
                                var classes = rowItem.Replace(" ", string.Empty).Split(new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
                                var classText = new StringBuilder();

                                foreach (var schemaClass in classes)
                                {
                                    var cls = SchemaRepository.GetClass(schemaClass);

                                    if (cls != null)
                                    {
                                        classText.Append($"<a class=\"external-link\" data-link-url=\"https://schema.org/{HttpUtility.HtmlEncode(schemaClass)}\">{HttpUtility.HtmlEncode(schemaClass)}</a>/");
                                    }
                                    else
                                    {
                                        classText.Append($"{HttpUtility.HtmlEncode(schemaClass)}/");
                                    }
                                }
                                
                                // With no parts, for example an empty or "/"-only value, the cell
                                // shows the encoded raw value instead.
                                if(classText.Length > 0)
                                {
                                    table.Append($"<td>");
                                    table.Append(classText.ToString().TrimEnd('/'));
                                    table.Append($"</td>");
                                    continue;
                                } 
                                else 
                                {
                                    table.Append($"<td>{HttpUtility.HtmlEncode(rowItem)}</td>");
                                    continue;
                                }
                            }

                            if (header == "GoogleSearchFeature")
                            {
                                // The value "None" gets no link and falls through to the generic
                                // cell.
                                if (rowItem != "None")
                                {
                                    // Fetch GSF link.
                                    string url = "";

                                    // These four names have fixed documentation slugs. Any other
                                    // name is lower-cased with spaces replaced by hyphens, e.g.
                                    // "Job Posting" becomes "job-posting".
                                    switch (rowItem)
                                    {
                                        case "Sitelinks Search Box":
                                            url = "sitelinks-searchbox";
                                            break;
                                        case "Q&A":
                                            url = "qapage";
                                            break;
                                        case "Fact Check":
                                            url = "factcheck";
                                            break;
                                        case "Employer Aggregate Rating":
                                            url = "employer-rating";
                                            break;
                                        default:
                                            url = rowItem.Replace(" ", "-").ToLower();
                                            break;
                                    }

                                    // In Property mode the property name is added as an anchor,
                                    // e.g. "job-posting" with Name "title" becomes
                                    // "job-posting#title".
                                    if (explorerRequest.ExplorerType == StructuredDataExplorerType.Property && row.ContainsKey("Name"))
                                    {
                                        dynamic n = row["Name"];
                                        url = url + "#" + n.ToString().ToLower();
                                    }

                                    table.Append($"<td><a class=\"external-link\" data-link-url=\"https://developers.google.com/search/docs/data-types/{HttpUtility.HtmlEncode(url)}\">{HttpUtility.HtmlEncode(rowItem)}</a></td>");

                                    continue;
                                }
                            }


                            // Generic cell, used for every other key and for Error and
                            // GoogleSearchFeature values that fell through. Text is HTML-encoded
                            // and cut to 100 characters plus "..." at a length of 100 or more.
                            table.Append("<td>");
                            if (rowItem.Length < 100)
                            {
                                table.Append(HttpUtility.HtmlEncode(rowItem));
                            } else {
                                table.Append(HttpUtility.HtmlEncode(rowItem.Substring(0, 100)));
                                table.Append("...");
                            }
                            table.Append("</td>");


                        } 
                        catch(Exception ex)
                        {
                            // It's ok don't use this cell.
                        }
                    }
                    table.Append("</tr>");
                }
                catch(Exception ex)
                {
                    // It's OK we just don't use this one.
                }
            }
        }

        /// <summary>
        /// Returns the query-builder filter definitions for the requested explorer type as JSON. If
        /// anything throws, it returns JSON false.
        /// </summary>
        private Response CreateQueryBuilderFilters(dynamic o)
        {
            try
            {
                var explorerRequest = this.Bind<StructuredDataExplorerRequest>();
                var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

                // The filters depend only on the explorer type, not on crawl data.
                var filters = StructuredDataQueryBuilderFilters.Build(explorerRequest.ExplorerType);

                return this.Response.AsJson(filters);
            }
            catch (Exception ex)
            {
            }

            return this.Response.AsJson(false);
        }

        /// <summary>
        /// Returns only the row total for a request, as JSON {total}. total stays 0 when the
        /// results carry an error or anything throws.
        /// </summary>
        public Response QueryCount(dynamic o)
        {
            var total = 0;

            try
            {
                var explorerRequest = this.Bind<StructuredDataExplorerRequest>();
                // The page is shrunk to a single row because only Total is read from the results.
                explorerRequest.PageIndex = 1;
                explorerRequest.PageSize = 1;

                var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);
                var queryResults = GetQueryResults(explorerRequest, crawl);

                // Return data for every row and column.
                if (queryResults.Error.IsNullOrEmpty())
                {
                    total = queryResults.Total;
                }

            }
            catch (Exception ex)
            {
            }

            return this.Response.AsJson(new
            {
                total = total
            });
        }

        /// <summary>
        /// Builds query settings from the request, runs one page of StructuredDataQuery on the
        /// crawl's session and attaches the settings to the results. A null result is returned as
        /// null, which the callers' catch blocks turn into empty output.
        /// </summary>
        internal StructuredDataQueryResults GetQueryResults(StructuredDataExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var querySettings = GetReportQuerySettings(explorerRequest, websiteAuditCrawl);

            var queryResult = ProcessDatabaseSession.Query(new StructuredDataQuery(querySettings, explorerRequest.PageNumber, explorerRequest.PageSize));

            if (queryResult != null)
            { 
                queryResult.Settings = querySettings;
            }

            return queryResult;
        }

        /// <summary>
        /// Turns an explorer request into query settings for a crawl. It adds the optional rule,
        /// then the predicates, then the sorts, then the Distinct and NotIn flags, then the
        /// requested columns by name.
        /// </summary>
        public static StructuredDataQuerySettings GetReportQuerySettings(StructuredDataExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var notIn = explorerRequest.NotIn;

            var querySettings = new StructuredDataQuerySettings(websiteAuditCrawl, explorerRequest.ExplorerType, notIn);

            if (explorerRequest.Rule != null)
            {
                querySettings.AddRule(explorerRequest.Rule);
            }

            querySettings.AddPredicates(explorerRequest.Predicates);

            // With no sort given, the request itself is changed to sort by u.Url ascending.
            // Callers that read explorerRequest.Sort later see this default.
            if (!explorerRequest.Sort.HasItems())
            {
                explorerRequest.Sort = new List<Sort> { new Sort { Field = "u.Url", Operator = SortOperator.Asc } };
            }
            querySettings.AddSorts(explorerRequest.Sort);

            // NotIn was already passed to the constructor and is assigned again here.
            querySettings.Distinct = explorerRequest.Distinct;
            querySettings.NotIn = explorerRequest.NotIn;

            // Assign columns
            querySettings.AddColumnsByName(explorerRequest.Columns);

            return querySettings;
        }

        /// <summary>
        /// Renders the structured-data tabs for one URL, found by its UrlHash in the crawl
        /// database. Stored objects are built into a graph, analyzed and combined, then turned into
        /// HTML. No objects gives an empty HTML response.
        /// </summary>
        private Response GetUrlStructuredData(dynamic request)
        {
            var explorerRequest = this.Bind<StructuredDataUrlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(explorerRequest.WebsiteAuditCrawlId);

            // Get the structured data object for the URL.
            var objects = ProcessDatabaseSession.Query(new GetUrlStructuredDataQuery(explorerRequest.UrlHash));

            if (objects == null || objects.Count == 0)
            {
                return this.Response.AsHtml(string.Empty);
            }

            // CancellationToken.None means the analysis cannot be cancelled once started.
            var analyzer = new StructuredDataAnalyzer(CancellationToken.None);
            var graphBuilder = new StructuredDataGraphBuilder();

            var objs = graphBuilder.Build(objects);
            var analyzerResults = analyzer.BuildAndCombine(objs, true);

            var html = StructuredDataTabBuilder.Build(analyzerResults);

            return this.Response.AsHtml(html);
        }

        /// <summary>
        /// Returns the structured-data error counts for the crawl named in the query string, as
        /// JSON.
        /// </summary>
        private Response Errors(dynamic o)
        {
            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);

            var counts = ProcessDatabaseSession.Query(new FetchStructuredDataErrorsCountsQuery());

            return this.Response.AsJson(counts);
        }
        /// <summary>
        /// Returns the Google search-feature type aggregates for the crawl named in the query
        /// string, as JSON.
        /// </summary>
        private Response GoogleTypes(dynamic o)
        {
            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);

            var items = ProcessDatabaseSession.Query(new FetchGoogleTypesAggregateQuery());
            return this.Response.AsJson(items);
        }

        /// <summary>
        /// Returns the schema type aggregates for the crawl, filling each item's SchemaTypes list
        /// when it is null.
        /// </summary>
        private Response SchemaTypes(dynamic o)
        {
            var websiteAuditCrawlId = Request.Query["websiteAuditCrawlId"];
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);

            // Get all the options - and then we can customise them a bit
            var items = ProcessDatabaseSession.Query(new FetchSchemaTypesAggregateQuery());
            foreach (var item in items)
            {
                // Only null lists are filled. They are split the same way as the table's
                // SchemaType cell, e.g. "Product / Offer" becomes ["Product", "Offer"].
                if (item.SchemaTypes == null)
                {
                    item.SchemaTypes = item.SchemaType.Replace(" ", string.Empty).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();                    
                }
            }

            return this.Response.AsJson(items);
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set from the constructor argument.
        /// </summary>
        private readonly Application _application;
        private readonly Dalrotix.Core.Licensing.ILicenseClient _licenseClient;

        #endregion
    }
}
