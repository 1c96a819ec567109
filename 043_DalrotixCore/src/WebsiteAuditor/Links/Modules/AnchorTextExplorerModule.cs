/*
 * Serves three POST routes under "AnchorTextExplorer": a paged anchor-text report rendered as an
 * HTML table, a count of its matches, and the query-builder filter definitions. Query and
 * QueryCount bind the request and call GetWebsiteAuditCrawlAndCreateDatabaseSession before
 * GetQueryResults, which builds settings through GetReportQuerySettings and runs an
 * AnchorTextQuery on ProcessDatabaseSession. Query writes the header row itself and hands the body
 * to BuildTableRows. Both must skip the SponsoredLinks and UgcLinks columns under the same rule,
 * or cells and headers fall out of line. Most failures are swallowed and answered with empty or
 * zero JSON.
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
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Links.Models;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.WebsiteAuditor.Links.Modules
{
    internal class AnchorTextExplorerModule : Nancy.BaseModule
    {
        public AnchorTextExplorerModule(MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "AnchorTextExplorer")
        {
            // The rendered table goes back as one JSON string, so the length limit is raised to
            // let large pages serialize.
            JsonSettings.MaxJsonLength = Int32.MaxValue;

            Post["Query"] = Query;
            Post["QueryCount"] = QueryCount;
            Post["CreateQueryBuilderFilters"] = CreateQueryBuilderFilters;
        }

        /// <summary>
        /// Returns only the match total, as tabValue; any failure or query error leaves it at 0.
        /// </summary>
        public Response QueryCount(object o)
        {
            int tabValue = 0;

            try
            {
                var anchorTextExplorerRequest = this.Bind<AnchorTextExplorerRequest>();

                // A page size of 1 keeps the fetched rows to one, because only results.Total is
                // read here.
                anchorTextExplorerRequest.PageIndex = 1;
                anchorTextExplorerRequest.PageSize = 1;

                var websiteAuditCrawl =
                    GetWebsiteAuditCrawlAndCreateDatabaseSession(anchorTextExplorerRequest.WebsiteAuditCrawlId);

                var results = GetQueryResults(
                    anchorTextExplorerRequest,
                    websiteAuditCrawl
                );

                // Total is used only when the query reports no error; otherwise tabValue stays 0.
                if (results.Error.IsNullOrEmpty())
                {
                    tabValue = results.Total;
                }
            }

            catch { }

            return Response.AsJson(new
            {
                tabValue
            });
        }

        /// <summary>
        /// Renders one page of results as an HTML table string, along with the total and the
        /// property names of the columns that were queried.
        /// </summary>
        public Response Query(object o)
        {
            // Binding and crawl lookup sit outside the try, so failures here propagate instead of
            // returning the empty JSON at the end.
            var anchorTextExplorerRequest = this.Bind<AnchorTextExplorerRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(anchorTextExplorerRequest.WebsiteAuditCrawlId);

            try
            {
                var results = GetQueryResults(
                    anchorTextExplorerRequest,
                    websiteAuditCrawl
                );

                // Let's just return an updated table with the error
                if (results.Error.IsNotNullOrEmpty())
                {
                    // An error answer uses the keys Table, Error, Total and WatchRules, not the
                    // Items and columns keys of a normal answer, and shows the HTML-encoded
                    // message in a one-cell table.
                    return Response.AsJson(new
                    {
                        Table = results.Error,
                        Error = $"<table class=\"ui celled very compact striped table data-grid\"><tr><td><strong>There was an error processing your data:</strong> {HttpUtility.HtmlEncode(results.Error)}</td></tr></table>",
                        Total = 0,
                        WatchRules = string.Empty
                    });
                }

                var sb = new StringBuilder();

                // True only when a predicate on "a.IsInternal" has a value that converts to true;
                // BuildTableRows applies the same test to hide the same two columns.
                var isInternalPredicate = anchorTextExplorerRequest.Predicates.Any(p => p.Field == "a.IsInternal" && Convert.ToBoolean(p.Value));

                var columns = DataBuilder.Columns<AnchorText>("a", ReportUrlScope.All);
                // Row Number is not among the AnchorText columns, so it is added to let a "Row
                // Number" header find a column.
                columns.Add(new Column() { DisplayName = "Row Number", PropertyName = "a.RowNumber", Type = typeof(int)});

                sb.Append(@"<table class=""ui celled very compact striped table data-grid""><thead><tr>");
                // Counts rendered data headers only: the Row column and skipped headers are left
                // out. The no-results cell spans this many columns.
                var headerCount = 0; 

                sb.Append("<th class=\"collapsing\">Row</th>");

                var lastHeader = results.Headers.LastOrDefault();

                foreach (var header in results.Headers)
                {
                    // Headers are matched to columns by display name, ignoring case. A header with
                    // no match gives null, the next line throws, and the request falls through to
                    // the empty response.
                    var column = columns.FirstOrDefault(c => c.DisplayName.ToUpper() == header.ToUpper());

                    if (isInternalPredicate && (column.PropertyName == "a.SponsoredLinks" || column.PropertyName == "a.UgcLinks"))
                    {
                        continue;
                    }
                    
                    var lastColumnClass = string.Empty;

                    // We always want to add the Last Column class to the final header
                    // This is so that the last column is sticky to the right and the 
                    // scroll bars appear within the scroll area. After all you can't have
                    // scroll bars that are sticky otherwise they will overlap.
                    if (lastHeader == column.DisplayName)
                    {
                        lastColumnClass = "last-column";
                        sb.Append($"<th class=\"{column.PropertyName.Replace(".", "_")} {lastColumnClass}\">");
                    }
                    else
                    {
                        sb.Append($"<th class=\"{column.PropertyName.Replace(".", "_")}\">");
                    }
                    
                    headerCount++;

                    var sortIcon = "<i class=\"grey sort icon\"></i>";
                    // data-direction holds the direction the next click asks for. An Asc column
                    // offers Desc, a Desc column offers Asc, and an unsorted column starts at
                    // Desc.
                    var direction = "Desc";

                    SortOperator? currentSort = null;
                    var ascChecked = string.Empty;
                    var descChecked = string.Empty;

                    // GetQueryResults has already put the default a.Links Desc sort into the
                    // request when none was sent, so that column shows as sorted.
                    if (anchorTextExplorerRequest.Sort.HasItems())
                    {
                        var sort = anchorTextExplorerRequest.Sort.FirstOrDefault(s => s.Field == column.PropertyName);
                        if (sort != null)
                        {
                            currentSort = sort.Operator;
                            if (currentSort == SortOperator.Asc)
                            {
                                ascChecked = "selected";
                                sortIcon = "<i class=\"black sort ascending icon\"></i>";
                                direction = "Desc";
                            }
                            else
                            {
                                descChecked = "selected";
                                sortIcon = "<i class=\"black sort descending icon\"></i>";
                                direction = "Asc";
                            }
                        }
                    }

                    var sortHeader = $"{header}";

                    sb.Append($"<a class=\"sort\" data-direction=\"{direction}\" data-field=\"{column.PropertyName}\" title=\"{column.DisplayName}\" href=\"javascript:void(0);\">{sortHeader} {sortIcon}</a>");
                    sb.Append(@"<div class=""ui dropdown right icon item sort"">");
                    sb.Append(@"<i class=""ellipsis vertical icon""></i>");
                    sb.Append(@"<div class=""menu"">");

                    // The column type picks only the menu icons (alphabet, content or numeric).
                    // The sort fields and directions are the same for every type.
                    if (column.Type == typeof(string))
                    {
                        sb.Append($@"<a class=""item sort {ascChecked}"" data-direction=""Asc"" data-field=""{column.PropertyName}""><i class=""sort alphabet ascending icon""></i> Sort Ascending</a>");
                        sb.Append($@"<a class=""item sort {descChecked}"" data-direction=""Desc"" data-field=""{column.PropertyName}""><i class=""sort alphabet descending icon""></i> Sort Descending</a>");
                    }
                    else if (column.Type == typeof(bool))
                    {
                        sb.Append($@"<a class=""item sort {ascChecked}"" data-direction=""Asc"" data-field=""{column.PropertyName}""><i class=""sort content ascending icon""></i> Sort Ascending</a>");
                        sb.Append($@"<a class=""item sort {descChecked}"" data-direction=""Desc"" data-field=""{column.PropertyName}""><i class=""sort content descending icon""></i> Sort Descending</a>");
                    }
                    else
                    {
                        sb.Append($@"<a class=""item sort {ascChecked}"" data-direction=""Asc"" data-field=""{column.PropertyName}""><i class=""sort numeric ascending icon""></i> Sort Ascending</a>");
                        sb.Append($@"<a class=""item sort {descChecked}"" data-direction=""Desc"" data-field=""{column.PropertyName}""><i class=""sort numeric descending icon""></i> Sort Descending</a>");
                    }

                    if (currentSort.HasValue)
                    {
                        // An empty data-direction is the menu's way of removing the sort on this
                        // field.
                        sb.Append($@"<a class=""item sort"" data-direction="""" data-field=""{column.PropertyName}""><i class=""remove icon""></i> Clear Sort</a>");
                    }

                    sb.Append(@"</div>");
                    sb.Append(@"</th>");
                }

                sb.Append("</tr></thead>");
                sb.Append("<tbody>");

                // With no items, a single "No URLs found." row is written instead of data rows.
                if (results.Items.HasItems())
                {
                    BuildTableRows(results, sb, anchorTextExplorerRequest, websiteAuditCrawl);
                }
                else
                {
                    sb.Append("<tr>");
                    sb.Append($"<td colspan=\"{headerCount}\">");
                    sb.Append("No URLs found.");
                    sb.Append("</td>");
                    sb.Append("</tr>");
                }
                
                sb.Append("</tbody>");
                sb.Append("</table>");

                return Response.AsJson(new
                {
                    Items = sb.ToString(),
                    results.Total,
                    columns = results.Settings.Columns.Select(c => c.PropertyName)
                });
            }
            catch { }

            return Response.AsJson(new
            {
                Items = string.Empty,
                Total = 0,
                columns = string.Empty
            });
        }

        /// <summary>
        /// Writes one table row per result, reading each result as a dictionary keyed by column
        /// name. Cells follow the dictionary's key order, which has to match the header order Query
        /// wrote. Results that are not dictionaries produce no row.
        /// </summary>
        private static void BuildTableRows(AnchorTextQueryResults results, StringBuilder table, AnchorTextExplorerRequest explorerRequest, WebsiteAuditCrawl websiteAuditCrawl)
        {
            var isInternalPredicate = explorerRequest.Predicates.Any(p => p.Field == "a.IsInternal" && Convert.ToBoolean(p.Value));
            // Carried into the links so that the reports they open keep the same internal/external
            // setting.
            var internalValue = isInternalPredicate ? "true" : "false";

            foreach (var result in results.Items)
            {
                try
                {
                    if (result is IDictionary<string, object> link)
                    {
                        table.Append("<tr>");

                        // RowNumber and Text are read before the key loop because the Text value
                        // also goes into the Links cell's URL.
                        var rowNumber = link["RowNumber"].ToString();
                        var text = link["Text"].ToString();

                        foreach (var key in link.Keys)
                        {
                            // Mirrors the header loop's skip, so row cells stay aligned with the
                            // headers.
                            if (isInternalPredicate && (key == "SponsoredLinks" || key == "UgcLinks"))
                            {
                                continue;
                            }

                            try
                            {
                                var value = link[key];
                                // A null value throws here and the inner catch drops just that
                                // cell; the rest of the row is still written.
                                var type = value.GetType();

                                if (key == "RowNumber")
                                {
                                    table.Append($"<td class=\"collapsing\">{rowNumber}</td>");
                                    continue;
                                }
                                if (key == "Text")
                                {
                                    // The anchor text links back to this report, filtered by that
                                    // text, with the same internal setting.
                                    table.Append($"<td>");

                                    // Quotes and braces become HTML entities when the text is placed
                                    // into the link and the tooltip.

                                    table.Append($"<a class=\"black\" href='#/reports/anchor-text-explorer?filter=-1&internal={internalValue}&anchorTextContains={HttpUtility.UrlEncode(text)}'>");

                                    // Long text is cut for display while the full text goes into
                                    // the tooltip. A 100-character anchor shows its first 85
                                    // characters plus "...".
                                    if (text.Length > 85)
                                    {
                                        var tweakedAnchor = text.Substring(0, 85);
                                        var preText =
                                            $"<span class=\"ui flowing\" data-content=\"{EncodeAnchorText(text)}\"><i class=\"unhide icon\"></i>{EncodeAnchorText(tweakedAnchor)}...</span>";
                                        table.Append(preText);
                                    }
                                    else
                                    {
                                        table.Append(EncodeAnchorText(text));
                                    }

                                    table.Append("</a></td>");
                                    continue;
                                }

                                var strValue = value.ToString();

                                // A nonzero link count becomes a link to the link explorer
                                // filtered by this anchor text, and a count of "0" is shown as
                                // plain text.
                                if (key == "Links" && strValue != "0")
                                {
                                    table.Append($"<td><a class=\"black\" href='#/reports/link-explorer?filter=All&internal={internalValue}&anchorText={HttpUtility.UrlEncode(text)}'>{HttpUtility.HtmlEncode(strValue)}</a></td>");
                                    continue;
                                }

                                // The stored value "Not Set" is shown as "No".
                                if (key == "NonDescriptiveText" && strValue == "Not Set")
                                {
                                    table.Append($"<td>No</td>");
                                    continue;
                                }
                                
                                table.Append($"<td>{HttpUtility.HtmlEncode(strValue)}</td>");
                            }
                            catch { }
                        }
                        
                        table.Append("</tr>");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the filter definitions for the query builder, or JSON false on any failure.
        /// </summary>
        private Response CreateQueryBuilderFilters(object o)
        {
            try
            {
                var request = this.Bind<ExplorerRequest>();
                var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

                // Only checks whether some predicate has the field "IsInternal" (without the "a."
                // prefix), whatever its value. Null predicates count as false.
                var filters = AnchorTextQueryBuilderFilters.Build(request.Predicates?.Any(p => p.Field == "IsInternal") ?? false);
                return Response.AsJson(filters);
            }
            catch { }

            return Response.AsJson(false);
        }

        /// <summary>
        /// Returns null if the query does; otherwise the results carry the settings, and Query
        /// reads their column list from them.
        /// </summary>
        internal AnchorTextQueryResults GetQueryResults(
            AnchorTextExplorerRequest explorerRequest,
            WebsiteAuditCrawl websiteAuditCrawl)
        {
            var settings = GetReportQuerySettings(
                explorerRequest,
                websiteAuditCrawl);

            var results = ProcessDatabaseSession
                .Query(new AnchorTextQuery(settings, explorerRequest.PageNumber, explorerRequest.PageSize));

            if (results != null) results.Settings = settings;

            return results;
        }

        /// <summary>
        /// Builds query settings from the request: an optional rule, the predicates, the sorts, the
        /// distinct flag and the named columns.
        /// </summary>
        public static AnchorTextQuerySettings GetReportQuerySettings(
            AnchorTextExplorerRequest explorerRequest,
            WebsiteAuditCrawl websiteAuditCrawl)
        {
            var settings = new AnchorTextQuerySettings(websiteAuditCrawl);

            if (explorerRequest.Rule != null)
            {
                settings.AddRule(explorerRequest.Rule);
            }

            settings.AddPredicates(explorerRequest.Predicates);

            // With no sort given, the request itself is changed to sort by a.Links descending.
            // Later readers of the request see this default too.
            if (!explorerRequest.Sort.HasItems())
            {
                explorerRequest.Sort = new List<Sort>()
                {
                    new Sort()
                    {
                        Field = "a.Links",
                        Operator = SortOperator.Desc
                    }
                };
            }

            settings.AddSorts(explorerRequest.Sort);

            settings.Distinct = explorerRequest.Distinct;
            settings.AddColumnsByName(explorerRequest.Columns);

            return settings;
        }

        private static string EncodeAnchorText(string text)
        {
            // The replacements run after HtmlEncode, so the ampersands they add are not encoded a
            // second time.
            return HttpUtility.HtmlEncode(text).Replace("\"", "&#34;").Replace("{", "&#123;").Replace("}", "&#125;");
        }
    }
}
