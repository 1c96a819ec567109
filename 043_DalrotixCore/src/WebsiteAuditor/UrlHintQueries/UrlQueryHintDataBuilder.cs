/*
 * Renders the result of a named URL hint query as an HTML table. The constructor finds the hint by
 * id and keeps its query type name. Fetch creates that query type by reflection, pages it and runs
 * it through the database session. It then writes a header from the column names and one row for
 * each dictionary item, HTML-encoding the cells and adding openUrl link icons to URL-like values.
 */
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.UrlHintQueries
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Web;
    using Dalrotix.Common.Uris;
    using Dalrotix.Core.Data;
    using Dalrotix.Core.Hints;
    using Dalrotix.Common.Extensions;
    using Dalrotix.WebsiteAuditor.Abstractions.Data;

    public class UrlQueryHintDataBuilder
    {
        private readonly string _queryName;
        private readonly ProcessDatabaseSession _processDatabaseSession;

        public UrlQueryHintDataBuilder(string hintId, ProcessDatabaseSession processDatabaseSession)
        {
            // If several hints share an id, FirstOrDefault takes the first one.
            var hint = HintsClient.Hints.FirstOrDefault(h => h.Id == hintId);
            _queryName = hint.UrlHintQuery;
            _processDatabaseSession = processDatabaseSession;
        }

        /// <summary>
        /// Each call creates a new query instance, so pageIndex and pageSize apply only to this
        /// fetch.
        /// </summary>
        public string Fetch(long urlHash, int pageIndex, int pageSize)
        {
            // Builds the query by type name from the Dalrotix.Core assembly; the named type must
            // implement IUrlQuery<UrlHintsQueryResults> or the cast throws.
            var query = (IUrlQuery<UrlHintsQueryResults>)Activator.CreateInstance("Dalrotix.Core", _queryName).Unwrap();
            
            query.Init(urlHash, pageIndex, pageSize);

            var results = _processDatabaseSession.Query(query);

            var sb = new StringBuilder();
            sb.Append("<table>");
            sb.Append("<thead>");
            sb.Append("<tr>");

            foreach (var column in results.Columns)
            {
                // Hide ID column - shouldn't be used for display
                if (column == nameof(UrlResource.Id) || column == nameof(UrlResource.UrlHash))
                    continue;

                sb.Append("<th>");
                sb.Append(column);
                sb.Append("</th>");
            }

            sb.Append("</tr>");
            sb.Append("</thead>");
            sb.Append("<tbody>");

            foreach (var item in results.Items)
            {
                sb.Append("<tr>");

                // Only items that expose their values as a string-keyed dictionary produce cells,
                // one for each key in the dictionary's own key order.
                if (item is IDictionary<string, object> d)
                {
                    foreach (var column in d.Keys)
                    {
                        // Non-string values such as ints and bools are shown as their text form;
                        // null values show as "Not Set".
                        var content = d[column]?.ToString();

                        // The ng-non-bindable attribute stops AngularJS from evaluating
                        // double-brace expressions in the cell content.
                        sb.Append("<td ng-non-bindable>");

                        if (content.IsNullOrEmpty())
                        {
                            sb.Append("Not Set");
                        }
                        else if (column == "URL")
                        {
                            var uri = UriHelper.TryCreate(content);
                            var cleanUrl = content.Replace("\"", string.Empty); // remove any quotes from the string

                            // The tooltip shows the HTML-encoded URL with its quotes removed,
                            // while openUrl gets the URL-encoded original, so a space, for
                            // example, arrives as a plus sign.
                            sb.Append($@"<i class=""ui external link icon"" data-content=""Visit: {HttpUtility.HtmlEncode(cleanUrl)}"" ng-click=""openUrl('{HttpUtility.UrlEncode(content)}')""></i>");

                            // An unparsable URL gets the unlock icon. A scheme
                            // ending in "s" counts as secure, so "https" and "wss" both get the
                            // lock icon.
                            if (uri != null && uri.Scheme.EndsWith('s'))
                                sb.Append(@"<i class=""green lock icon"" title=""Secure - HTTPS""></i>");
                            else
                                sb.Append(@"<i class=""red unlock alternate icon"" title=""Not Secure - HTTP""></i>");

                            sb.Append(HttpUtility.HtmlEncode(content));
                        }
                        else if (!string.Equals(content, "Not Set", StringComparison.OrdinalIgnoreCase) && 
                                 (column.EndsWith("Url") || content.StartsWith("http")) && 
                                 column != nameof(UrlResource.Protocol))
                        {
                            var cleanUrl = content.Replace("\"", string.Empty); // remove any quotes from the string

                            sb.Append($@"<i class=""ui external link icon"" data-content=""Visit: {HttpUtility.HtmlEncode(cleanUrl)}"" ng-click=""openUrl('{HttpUtility.UrlEncode(content)}')""></i> {HttpUtility.HtmlEncode(content)}");
                        }
                        else
                        {
                            // Plain values are HTML-encoded so that any markup stored in them
                            // shows as text.
                            sb.Append(HttpUtility.HtmlEncode(content));
                        }
                            

                        sb.Append("</td>");

                    }
                    sb.Append("</tr>");
                }
            }

            // An empty result still yields the header row and an empty body.
            sb.Append("</tbody>");
            sb.Append("</table>");

            return sb.ToString();
        }

    }
}
