/*
 * Renders the Google Search Console sitemap tree as an HTML table fragment. Build fetches the tree
 * through FetchGoogleSearchConsoleSitemapsQuery and writes one row per top-level sitemap. After
 * each row it calls AddChildren, which writes indented rows for each child and recurses, so
 * descendants appear directly under their parent in depth-first order. With no sitemaps, the
 * result is a warning box if googleSearchConsoleData is true and an empty string otherwise.
 */
using System.Globalization;
using System.Text;
using System.Web;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.UI;

internal static class GoogleXmlSitemapTable
{
    /// <summary>
    /// googleSearchConsoleData only matters when the query returns nothing, where it decides
    /// between the warning message and empty output.
    /// </summary>
    public static async Task<string> Build(ProcessDatabaseSession processDatabaseSession, bool googleSearchConsoleData)
    {
        var sitemaps = processDatabaseSession.Query(new FetchGoogleSearchConsoleSitemapsQuery());

        var html = new StringBuilder();
        if (sitemaps.HasItems())
        {
            html.AppendLine("<div class=\"ui top attached segment clear\"><h5 class=\"left floated\">Google Search Console Sitemaps");
            html.AppendLine("<i class=\"help circle grey icon wide\" data-html=\"<p>This table contains data on your sitemaps downloaded from Google Search Console.</p><p>Some of the data may differ from the 'XML Sitemaps' table above, as the crawl date may be different.</p>\"></i>");
            html.AppendLine("</h5></div>");
            html.AppendLine("<div class=\"ui attached segment table-wrapper\"><div class=\"table-wrapper-body\"><div class=\"table-wrapper-inner\" id=\"query-results\">");
            html.AppendLine("<table class=\"ui table celled very compact\">");
            html.AppendLine("<thead>");
            html.AppendLine("<tr>");
            // The URL header spans two columns so child rows can split it into a narrow spacer
            // cell plus the URL cell, keeping the other eight columns aligned.
            html.AppendLine("<th colspan=\"2\">URL</th>");
            html.AppendLine("<th nowrap>Index Sitemap</th>");
            html.AppendLine("<th nowrap>Last Submitted</th>");
            html.AppendLine("<th nowrap>Last Downloaded</th>");
            html.AppendLine("<th>Warnings</th>");
            html.AppendLine("<th>Errors</th>");
            html.AppendLine("<th nowrap>HTML Submitted</th>");
            html.AppendLine("<th nowrap>HTML Indexed</th>");
            html.AppendLine("<th nowrap>Indexation Ratio</th>");
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");


            foreach (var sitemap in sitemaps)
            {
                html.AppendLine("<tr>");
                html.AppendLine("<td colspan=\"2\" nowrap>");
                // Path is HTML-encoded because it is stored data placed directly into markup.
                html.AppendLine(HttpUtility.HtmlEncode(sitemap.Path));
                html.AppendLine("</td>");
                html.AppendLine("<td>");
                html.AppendLine(sitemap.IsSitemapsIndex.ToYesOrNoString());
                html.AppendLine("</td>");
                html.AppendLine("<td nowrap>");
                // A DateTime that was never set holds default(DateTime), 0001-01-01, so year 1 is
                // treated as no date; any real date is printed in the current culture's short date
                // format.
                if (sitemap.LastSubmitted.Year == 1)
                {
                    html.AppendLine("Not Set");
                }
                else
                {
                    html.AppendLine(sitemap.LastSubmitted.ToShortDateString());
                }
                html.AppendLine("</td>");
                html.AppendLine("<td nowrap>");
                if (sitemap.LastDownloaded.Year == 1)
                {
                    html.AppendLine("Not Set");
                }
                else
                {
                    html.AppendLine(sitemap.LastDownloaded.ToShortDateString());
                }
                html.AppendLine("</td>");
                html.AppendLine("<td>");
                html.AppendLine(sitemap.Warnings.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");
                html.AppendLine("<td>");
                html.AppendLine(sitemap.Errors.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");
                //search console contents stats
                var totalUrls = sitemap.Contents.Where(s => s.Type.Equals("web", StringComparison.Ordinal)).Sum(s => s.Submitted);
                var indexedUrls = sitemap.Contents.Where(s => s.Type.Equals("web", StringComparison.Ordinal)).Sum(s => s.Indexed);
                html.AppendLine("<td>");
                html.AppendLine(totalUrls.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");
                html.AppendLine("<td>");
                html.AppendLine(indexedUrls.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("</td>");
                // The ratio is indexed over submitted as a percentage, rounded to two places with
                // midpoints away from zero; zero submitted gives 0 instead of dividing by zero.
                // Example: 2 indexed of 3 submitted is 66.666..., which becomes 66.67.
                var indexedPercentage = totalUrls == 0 ? 0 : decimal.Round((decimal)indexedUrls / (decimal)totalUrls * 100, 2, MidpointRounding.AwayFromZero);
                html.AppendLine("<td>");
                html.AppendLine(indexedPercentage.ToString(CultureInfo.InvariantCulture));
                html.AppendLine("%</td>");
                html.AppendLine("</tr>");

                // Children are written immediately after their parent's row so the tree reads
                // top-down in the table.
                AddChildren(html, sitemap);
            }

            html.AppendLine("</table>");
            html.AppendLine("</div></div></div>");
        }
        else if (googleSearchConsoleData)
        {
            html.AppendLine("<div class=\"ui warning message\"><p>There were no submitted XML Sitemaps in that Google Search Console account.</p></div>");
        }

        return html.ToString();
    }
    /// <summary>
    /// Writes one row per child of sitemap. The layout mirrors the top-level row, except that the
    /// two-column URL cell becomes an empty 10px spacer cell plus the URL. It then recurses into
    /// each child so deeper levels follow their own parent, and all levels below the top share the
    /// same single indent.
    /// </summary>
    private static void AddChildren(StringBuilder html, Google.GoogleSearchConsole.GoogleSearchConsoleSitemap sitemap)
{
    if (!sitemap.Sitemaps.HasItems()) return;
    foreach (var sitemaps in sitemap.Sitemaps)
    {
        html.AppendLine("<tr>");
        html.AppendLine("<td style=\"width:10px;\"></td>");
        html.AppendLine("<td nowrap>");
        html.AppendLine(HttpUtility.HtmlEncode(sitemaps.Path));
        html.AppendLine("</td>");
        html.AppendLine("<td>");
        html.AppendLine(sitemaps.IsSitemapsIndex.ToYesOrNoString());
        html.AppendLine("</td>");
        html.AppendLine("<td nowrap>");
        if (sitemap.LastSubmitted.Year == 1)
        {
            html.AppendLine("Not Set");
        }
        else
        {
            html.AppendLine(sitemap.LastSubmitted.ToShortDateString());
        }
        html.AppendLine("</td>");
        html.AppendLine("<td nowrap>");
        if (sitemaps.LastDownloaded.Year == 1)
        {
            html.AppendLine("Not Set");
        }
        else
        {
            html.AppendLine(sitemaps.LastDownloaded.ToShortDateString());
        }
        html.AppendLine("</td>");
        html.AppendLine("<td>");
        html.AppendLine(sitemaps.Warnings.ToString(CultureInfo.InvariantCulture));
        html.AppendLine("</td>");
        html.AppendLine("<td>");
        html.AppendLine(sitemaps.Errors.ToString(CultureInfo.InvariantCulture));
        html.AppendLine("</td>");
        //search console contents stats
        var totalUrls = sitemaps.Contents.Where(s => s.Type.Equals("web", StringComparison.Ordinal)).Sum(s => s.Submitted);
        var indexedUrls = sitemaps.Contents.Where(s => s.Type.Equals("web", StringComparison.Ordinal)).Sum(s => s.Indexed);
        html.AppendLine("<td>");
        html.AppendLine(totalUrls.ToString(CultureInfo.InvariantCulture));
        html.AppendLine("</td>");
        html.AppendLine("<td>");
        html.AppendLine(indexedUrls.ToString(CultureInfo.InvariantCulture));
        html.AppendLine("</td>");
        var indexedPercentage = totalUrls == 0 ? 0 : decimal.Round((decimal)indexedUrls / (decimal)totalUrls * 100, 2, MidpointRounding.AwayFromZero);
        html.AppendLine("<td>");
        html.AppendLine(indexedPercentage.ToString(CultureInfo.InvariantCulture));
        html.AppendLine("%</td>");
        html.AppendLine("</tr>");
    
        AddChildren(html, sitemaps);
    }
}
}
