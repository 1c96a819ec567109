/*
 * Builds the HTML for the XML sitemap report from three saved queries run in turn: successful
 * sitemaps as a tree, sitemaps that failed, and sitemaps with warnings. Each non-empty result
 * becomes its own table section appended to one StringBuilder. Successful sitemaps get a row per
 * top-level entry, followed by AddChildren's indented rows, recursing depth-first. Only when all
 * three queries come back empty does the output become a single no-sitemaps warning. Every URL
 * placed in an onclick handler goes through ScriptArgument, while visible text is HTML-encoded.
 */
using System.Globalization;
using System.Text;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using System.Web;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.UI;

internal static class XmlSitemapTable
{
    /// <summary>
    /// isGoogleSearchConsole only switches the In Search Console column between the stored flag and
    /// N/A; the queries themselves do not depend on it.
    /// </summary>
    public static async Task<string> Build(
        ProcessDatabaseSession processDatabaseSession,
        bool isGoogleSearchConsole)
    {
        // Each successful sitemap carries its children in ChildrenXmlSitemaps, which AddChildren
        // walks after the sitemap's own row.
        var successfulSitemaps = processDatabaseSession.Query(new FetchSuccessfulXmlSitemapsQuery());

        var html = new StringBuilder();
        if (successfulSitemaps.HasItems())
        {
            html.AppendLine("<div class=\"ui top attached segment clear\"><h5 class=\"left floated\">XML Sitemaps ");
            html.AppendLine("<i class=\"help circle grey icon wide\" data-html=\"<p>This table shows a detailed analysis of each sitemap crawled, including key data to determine sitemap 'health', such as broken, disallowed and noindexed URLs.</p><p>Search Engines may begin to ignore data found in sitemaps if they consistently find inaccessible URLs or inaccurate data.</p>\"></i>");
            html.AppendLine("</h5></div>");
            html.AppendLine("<div class=\"ui attached segment table-wrapper\"><div class=\"table-wrapper-body\"><div class=\"table-wrapper-inner\" id=\"query-results\">");
            html.AppendLine("<table class=\"ui table celled very compact\">");
            html.AppendLine("<thead>");
            html.AppendLine("<tr>");
            // URL spans two header columns so child rows can use a narrow spacer cell plus the URL
            // cell and stay aligned with the twelve columns that follow.
            html.AppendLine("<th colspan=\"2\">URL</th>");
            html.AppendLine("<th nowrap>Index Sitemap</th>");
            html.AppendLine("<th nowrap>In Search Console</th>");
            html.AppendLine("<th>Zipped</th>");
            html.AppendLine("<th>Total</th>");
            html.AppendLine("<th nowrap>Successful</th>");
            html.AppendLine("<th>Broken</th>");
            html.AppendLine("<th>Disallowed</th>");
            html.AppendLine("<th>Redirected</th>");
            html.AppendLine("<th>Noindexed</th>");
            html.AppendLine("<th>Canonicalized</th>");
            html.AppendLine("<th>Duplicate</th>");
            html.AppendLine("<th>Malformed</th>");
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");

            foreach (var sitemap in successfulSitemaps)
            {
                html.AppendLine("<tr>");
                html.AppendLine("<td colspan=\"2\" nowrap>");
                // The URL appears twice: as a JavaScript string argument encoded by
                // ScriptArgument, and as HTML-encoded link text. Mixing up the two encoders would
                // let a quote in the URL break the handler or the markup.
                html.AppendLine("<a href=\"javascript:void(0);\" onclick=\"openExternalUrl('" + ScriptArgument(sitemap.SitemapUrl) + "')\"><i class=\"ui external link icon\"></i>" + HttpUtility.HtmlEncode(sitemap.SitemapUrl) + "</a>");
                html.AppendLine("</td>");

                // A nested index overrides the Yes/No index flag and is highlighted with the
                // negative class; both branches leave the cell open, and the shared closing tag
                // below ends it.
                if (sitemap.IsNestedIndex)
                {
                    html.AppendLine("<td class=\"negative\">Nested");
                }
                else
                {
                    html.AppendLine("<td>");
                    html.AppendLine(sitemap.IsIndex.ToYesOrNoString());
                }
                html.AppendLine("</td>");
                html.AppendLine("<td>");
                if (isGoogleSearchConsole)
                {
                    html.AppendLine(sitemap.FoundInGoogleSearchConsole.ToYesOrNoString());
                }
                else
                {
                    html.AppendLine("N/A");
                }
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.IsZipped.ToYesOrNoString());
                html.AppendLine("</td>");

                // Index sitemaps show TotalUrls as plain text, while other sitemaps link it to the
                // filtered URL list for that sitemap.
                if (sitemap.IsIndex)
                {
                    html.AppendLine("<td>");
                    html.AppendLine(sitemap.TotalUrls.ToString(CultureInfo.InvariantCulture));
                    html.AppendLine("</td>");
                }
                else
                {
                    // The title is URL-encoded because it goes into the hash route's query string,
                    // so a sitemap URL containing & or ? cannot split the parameters; the finished
                    // route is then passed through ScriptArgument for the onclick attribute.
                    var title = HttpUtility.UrlEncode($"{sitemap.SitemapUrl} URLs");
                    var url = $"#/reports/filtered-url-list?hint=SitemapsUrls&predicateField=SitemapUrlHash&predicateValue={sitemap.SitemapUrlHash}&title={title}";
                    html.AppendLine($"<td><a href=\"javascript:void(0);\" onclick=\"changeViewUrl('{ScriptArgument(url)}')\">");
                    html.AppendLine(sitemap.TotalUrls.ToString(CultureInfo.InvariantCulture));
                    html.AppendLine("</a></td>");
                }

                html.AppendLine("<td>");
                html.AppendLine(sitemap.UrlCount.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.Broken.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.Disallowed.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.Redirected.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.Noindexed.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.Canonicalized.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.DuplicateUrls.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("<td>");
                html.AppendLine(sitemap.InvalidUrls.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");

                html.AppendLine("</tr>");

                // isGoogleSearchConsole is passed down so every level renders the same In Search
                // Console column choice.
                AddChildren(html, sitemap, isGoogleSearchConsole);
            }

            html.AppendLine("</table>");
            html.AppendLine("</div></div></div>");
        }

        // Runs whether or not any successful sitemaps were found; failed sitemaps get their own
        // section with only the URL, status code and error text.
        var nonSuccessfulSitemaps = processDatabaseSession.Query(new FetchNonSuccessfulXmlSitemapsQuery());

        if (nonSuccessfulSitemaps.HasItems())
        {
            html.AppendLine("<div class=\"ui top attached segment clear\"><h5 class=\"left floated\">XML Sitemap Errors");
            html.AppendLine("<i class=\"help circle grey icon\" data-html=\"<p>This table details errors or issues found with sitemaps themselves (rather than the URLs contained in sitemaps), including sitemap indexes.</p>\"></i>");
            html.AppendLine("</h5></div>");
            html.AppendLine("<div class=\"ui attached segment table-wrapper\"><div class=\"table-wrapper-body\"><div class=\"table-wrapper-inner\" id=\"query-results\">");
            html.AppendLine("<table class=\"ui table celled very compact\">");
            html.AppendLine("<thead>");
            html.AppendLine("<tr>");
            html.AppendLine("<th>URL</th>");
            html.AppendLine("<th>Status</th>");
            html.AppendLine("<th>Error</th>");
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");

            foreach (var sitemap in nonSuccessfulSitemaps)
            {
                html.AppendLine("<tr>");
                html.AppendLine("<td nowrap class=\"collapsing\">");
                html.AppendLine("<a href=\"javascript:void(0);\" onclick=\"openExternalUrl('" + ScriptArgument(sitemap.SitemapUrl) + "')\"><i class=\"ui external link icon\"></i>" + HttpUtility.HtmlEncode(sitemap.SitemapUrl) + "</a>");
                html.AppendLine("</td>");
                html.AppendLine("<td class=\"collapsing\">");
                html.AppendLine(sitemap.StatusCode.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");
                html.AppendLine("<td>");
                // Error text is stored data, so it is HTML-encoded before being placed in the
                // cell.
                html.AppendLine(HttpUtility.HtmlEncode(sitemap.Error));
                html.AppendLine("</td>");
                html.AppendLine("</tr>");
            }

            html.AppendLine("</table>");
            html.AppendLine("</div></div></div>");
        }

        //warnings
        var warningSitemaps = processDatabaseSession.Query(new FetchXmlSitemapsWithWarningsQuery());
        if (warningSitemaps.HasItems())
        {
            html.AppendLine("<div class=\"ui top attached segment clear\"><h5 class=\"left floated\">XML Sitemap Warnings");
            html.AppendLine("<i class=\"help circle grey icon\" data-html=\"<p>This table details warnings for sitemaps themselves (rather than the URLs contained in sitemaps), including sitemap indexes.</p>\"></i>");
            html.AppendLine("</h5></div>");
            html.AppendLine("<div class=\"ui attached segment table-wrapper\"><div class=\"table-wrapper-body\"><div class=\"table-wrapper-inner\" id=\"query-results\">");
            html.AppendLine("<table class=\"ui table celled very compact\">");
            html.AppendLine("<thead>");
            html.AppendLine("<tr>");
            html.AppendLine("<th>URL</th>");
            html.AppendLine("<th>Warning</th>");
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");

            foreach (var sitemap in warningSitemaps)
            {
                html.AppendLine("<tr>");
                html.AppendLine("<td nowrap class=\"collapsing\">");
                html.AppendLine("<a href=\"javascript:void(0);\" onclick=\"openExternalUrl('" + ScriptArgument(sitemap.SitemapUrl) + "')\"><i class=\"ui external link icon\"></i>" + HttpUtility.HtmlEncode(sitemap.SitemapUrl) + "</a>");
                html.AppendLine("</td>");
                html.AppendLine("<td>");
                html.AppendLine(HttpUtility.HtmlEncode(sitemap.Warning));
                html.AppendLine("</td>");
                html.AppendLine("</tr>");
            }

            html.AppendLine("</table>");
            html.AppendLine("</div></div></div>");
        }

        // The empty message checks all three results, so a site whose sitemaps all failed still
        // shows the error table and no empty message.
        if (!successfulSitemaps.HasItems() && !nonSuccessfulSitemaps.HasItems() && !warningSitemaps.HasItems())
        {
            html.AppendLine("<div class=\"ui warning message\"><p>No XML Sitemaps were found for this website.</p></div>");
        }

        return html.ToString();
    }

    /// <summary>
    /// Writes an indented row per child of sitemap with the same cells as a top-level row, then
    /// recurses so grandchildren follow their own parent; every level below the top gets the same
    /// single spacer indent. Unlike top-level rows, the Total cell here is always a link to the
    /// filtered URL list, even when the child is itself an index.
    /// </summary>
    private static void AddChildren(StringBuilder html, XmlSitemap sitemap, bool isGoogleSearchConsole)
    {
        // Returns early when HasItems reports no children, which also ends the recursion at leaf
        // sitemaps.
        if (!sitemap.ChildrenXmlSitemaps.HasItems()) return;

        foreach (var child in sitemap.ChildrenXmlSitemaps)
        {
            html.AppendLine("<tr>");
            html.AppendLine("<td style=\"width:10px;\"></td>");
            html.AppendLine("<td nowrap>");
            html.AppendLine("<a href=\"javascript:void(0);\" onclick=\"openExternalUrl('" + ScriptArgument(child.SitemapUrl) + "')\"><i class=\"ui external link icon\"></i>" + HttpUtility.HtmlEncode(child.SitemapUrl) + "</a>");
            html.AppendLine("</td>");

            // Same nested-index precedence as the top-level rows: Nested with the negative class
            // replaces the Yes/No flag.
            if (child.IsNestedIndex)
            {
                html.AppendLine("<td class=\"negative\">Nested");
            }
            else
            {
                html.AppendLine("<td>");
                html.AppendLine(child.IsIndex.ToYesOrNoString());
            }
            html.AppendLine("</td>");
            html.AppendLine("<td>");
            if (isGoogleSearchConsole)
            {
                html.AppendLine(child.FoundInGoogleSearchConsole.ToYesOrNoString());
            }
            else
            {
                html.AppendLine("N/A");
            }
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.IsZipped.ToYesOrNoString());
            html.AppendLine("</td>");
            // Same route as for top-level non-index sitemaps: the title is URL-encoded for the
            // query string and the whole route is passed through ScriptArgument for the onclick
            // handler.
            var title = HttpUtility.UrlEncode($"{child.SitemapUrl} URLs");
            var url = $"#/reports/filtered-url-list?hint=SitemapsUrls&predicateField=SitemapUrlHash&predicateValue={child.SitemapUrlHash}&title={title}";
            html.AppendLine($"<td><a href=\"javascript:void(0);\" onclick=\"changeViewUrl('{ScriptArgument(url)}')\">");
            html.AppendLine(child.TotalUrls.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</a></td>");

            html.AppendLine("<td>");
            html.AppendLine(child.UrlCount.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.Broken.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.Disallowed.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.Redirected.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.Noindexed.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.Canonicalized.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.DuplicateUrls.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("<td>");
            html.AppendLine(child.InvalidUrls.ToString(CultureInfo.InvariantCulture));
            html.AppendLine("</td>");

            html.AppendLine("</tr>");

            AddChildren(html, child, isGoogleSearchConsole);
        }
    }

    /// <summary>
    /// Encodes value for use inside a single-quoted JavaScript string within an HTML attribute.
    /// JavaScriptStringEncode runs first to escape quotes, backslashes and control characters for
    /// the script. HtmlAttributeEncode runs second because the browser decodes the attribute before
    /// handing it to the script engine, so reversing the order would apply the escaping at the
    /// wrong stage.
    /// </summary>
    private static string ScriptArgument(string value)
    {
        return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(value));
    }
}
