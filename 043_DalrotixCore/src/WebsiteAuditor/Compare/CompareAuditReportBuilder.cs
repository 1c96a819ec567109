/*
 * Renders a side-by-side comparison of two crawls as an HTML table string for an AngularJS page.
 * Build gets the compared sections from CrawlCompareReport and writes a header with one column
 * group per crawl. For each section it then writes a name row, followed by that section's insights
 * and hints written through BuildRows. Each row shows the URL counts from both crawls, a View link
 * per crawl that calls the page's viewUrls handler, and the percentage change. A crawl whose
 * ArchiveState is past BackedUp gets an "(Archived)" mark and disabled View links; both methods
 * make this check separately, from the same crawl objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Crawl;
using Dalrotix.Core.WebsiteAuditor.UI;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static System.FormattableString;
using static Dalrotix.Core.WebsiteAuditor.Crawl.CrawlCompareReport;

namespace Dalrotix.Core.WebsiteAuditor.Compare
{
    public class CompareAuditReportBuilder
    {
        /// <summary>
        /// Writeable session opened once per builder in the constructor and handed to every
        /// CrawlCompareReport that Build creates.
        /// </summary>
        private readonly IMainDatabaseSession _mainDatabaseSession;

        public CompareAuditReportBuilder()
        {
            _mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        }

        public string Build(long websiteAuditCrawlIdOne, long websiteAuditCrawlIdTwo, bool includeUnchanged = false)
        {
            var cmp = new CrawlCompareReport(_mainDatabaseSession, LoggerInstance.LokiLogger);

            // includeUnchanged is passed straight to the comparison; any zero-change items that
            // come back are still rendered, in their own group after the changed ones.
            var result = cmp.Compare(websiteAuditCrawlIdOne, websiteAuditCrawlIdTwo, includeUnchanged);

            // Load crawl objects so we know which archive state each crawl is in
            var websiteAuditCrawlOne = result.FirstWebsiteAuditCrawl;
            var websiteAuditCrawlTwo = result.SecondWebsiteAuditCrawl;
            // Any state beyond BackedUp counts as archived. The column header is marked
            // "(Archived)" and that crawl's View links are disabled.
            bool textExportOne = websiteAuditCrawlOne.ArchiveState > AwsArchiveState.BackedUp;
            bool textExportTwo = websiteAuditCrawlTwo.ArchiveState > AwsArchiveState.BackedUp;

            var html = new StringBuilder();

            // The header spans six columns: title, then count and View for crawl one, then count
            // and View for crawl two, then change. This matches the six cells in each row
            // BuildRows writes and the colspan of each section row.
            html.AppendLine("<table class=\"ui table very compact celled compare-hints fixed_header\">");
            html.AppendLine("<thead>");
            html.AppendLine("<tr class=\"compare-head\">");
            html.AppendLine("    <th class=\"cph-title\">");
            html.AppendLine("<button class=\"ui tiny green button\" ng-click=\"export()\">Export</button>");
            html.AppendLine("<div class=\"ui toggle checkbox\"><input type=\"checkbox\" name=\"nochange\"><label>Hide not changed</label></div></th>");
            html.AppendLine("   <th class=\"cph-actions\" colspan=\"2\">Audit One");
            if (textExportOne)
            {
                html.AppendLine("&nbsp;&nbsp;<span style=\"color:red;font-weight:bold\">(Archived)</span>");
            }
            html.AppendLine("   </th>");
            html.AppendLine("   <th class=\"cph-actions\" colspan=\"2\">Audit Two");
            if (textExportTwo)
            {
                html.AppendLine("&nbsp;&nbsp;<span style=\"color:red;font-weight:bold\">(Archived)</span>");
            }
            html.AppendLine("   </th>");
            html.AppendLine("    <th class=\"cph-change\">Change</th>");
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");

            html.AppendLine("<tbody>");
            

            for (int i = 0; i < result.Sections.Count; i++)
            {
                var section = result.Sections[i];

                // A section row is marked no-change only when every insight and hint in it has
                // zero change; a single changed item clears the class.
                string sectionClass = " no-change";
                if (section.Insights.Any(h => h.PercentageChange != 0) || section.Hints.Any(h => h.PercentageChange != 0))
                {
                    sectionClass = string.Empty;
                }

                html.AppendLine($"<tr class=\"{sectionClass}\"><td colspan=\"6\" class=\"section-name\">{section.Name}</td></tr>");

                // insights first, then hints; changed rows before unchanged ones
                var items = new List<CompareReportHint>();
                items.AddRange(section.Insights);
                items.AddRange(section.Hints);

                // Changed items are rendered first and unchanged ones after, so within each
                // section the zero rows always come last; BuildRows then sorts each group by
                // change, largest first.
                BuildRows(html, items.Where(h => h.PercentageChange != 0), websiteAuditCrawlOne, websiteAuditCrawlTwo);
                BuildRows(html, items.Where(h => h.PercentageChange == 0), websiteAuditCrawlOne, websiteAuditCrawlTwo);
            }

            html.AppendLine("</tbody>");
            html.AppendLine("</table>");

            return html.ToString();
        }

        /// <summary>
        /// Appends one table row per item in descending PercentageChange order; for example,
        /// changes of 50, -10 and 5 come out as 50, 5, -10.
        /// </summary>
        private static void BuildRows(
                    StringBuilder html, 
                    IEnumerable<CompareReportHint> hints,
                    WebsiteAuditCrawl websiteAuditCrawlOne,
                    WebsiteAuditCrawl websiteAuditCrawlTwo)
        {
            string title = string.Empty;
            // The tooltip about opening links in the same window is set only outside Web mode,
            // with CMD in place of CTRL on macOS; in Web mode the title attribute is left empty.
            if (StaticServiceProvider.Common.SettingsHelper.Settings.Mode != License.Abstractions.Mode.Web)
            {
                title = "Hold CTRL and click to open in this window";
                if (OperatingSystem.IsMacOS())
                {
                    title = "Hold CMD and click to open in this window";
                }
            }

            bool textExportOne = websiteAuditCrawlOne.ArchiveState > AwsArchiveState.BackedUp;
            bool textExportTwo = websiteAuditCrawlTwo.ArchiveState > AwsArchiveState.BackedUp;

            foreach (var hint in hints.OrderByDescending(h => h.PercentageChange))
            {
                // The UncrawledUrls item never gets a row here, though Build still counts it when
                // deciding whether its section is marked no-change.
                if (string.Equals(hint.Id, "UncrawledUrls", StringComparison.Ordinal))
                {
                    continue;
                }

                if (hint.PercentageChange == 0)
                {
                    html.AppendLine("<tr class=\"no-change\">");
                }
                else
                {
                    html.AppendLine("<tr>");
                }

                html.AppendLine($"<td class=\"cp-title\">{hint.Title}</td>");
                html.AppendLine("<td class=\"cp-count\"><div class=\"ui large basic label\" style=\"width: 80px; margin-right: 0;\">");
                html.AppendLine($"{Utils.Shorten(hint.FirstWebsiteAuditCrawlUrls)}");
                html.AppendLine("</div></td>");

                if (textExportOne)
                {
                    // Invariant formats the numeric ids without the current culture, so the
                    // arguments of the JavaScript call do not vary by locale; the disabled class
                    // is the only difference from the branch below.
                    html.AppendLine(Invariant($"<td class=\"cp-view\"><a class=\"ui blue label disabled\" title=\"{title}\" ng-click=\"viewUrls($event, '{hint.Id}', {websiteAuditCrawlOne.WebsiteAuditId}, {websiteAuditCrawlOne.Id})\">View</a></td>"));
                }
                else
                {
                    html.AppendLine(Invariant($"<td class=\"cp-view\"><a class=\"ui blue label\" title=\"{title}\" ng-click=\"viewUrls($event, '{hint.Id}', {websiteAuditCrawlOne.WebsiteAuditId}, {websiteAuditCrawlOne.Id})\">View</a></td>"));
                }

                html.AppendLine("<td class=\"cp-count\"><div class=\"ui large basic label\" style=\"width: 80px; margin-right: 0;\">");
                html.AppendLine($"{Utils.Shorten(hint.SecondWebsiteAuditCrawlUrls)}");
                html.AppendLine("</div></td>");

                if (textExportTwo)
                {
                    html.AppendLine(Invariant($"<td class=\"cp-view\"><a class=\"ui blue label disabled\" title=\"{title}\" ng-click=\"viewUrls($event, '{hint.Id}', {websiteAuditCrawlTwo.WebsiteAuditId}, {websiteAuditCrawlTwo.Id})\">View</a></td>"));
                }
                else
                {
                    html.AppendLine(Invariant($"<td class=\"cp-view\"><a class=\"ui blue label\" title=\"{title}\" ng-click=\"viewUrls($event, '{hint.Id}', {websiteAuditCrawlTwo.WebsiteAuditId}, {websiteAuditCrawlTwo.Id})\">View</a></td>"));
                }

                html.AppendLine("<td class=\"cp-change\">");
                html.AppendLine("<div class=\"ui large basic label\" style=\"width: 95px; margin-right: 00;\">");
                // Zero shows No Change and insights show the bare percentage. For hints the
                // classes are inverted: a positive change gets the negative class and a drop gets
                // the positive class, so +20 on a hint is styled negative.
                if (hint.PercentageChange == 0)
                {
                    html.AppendLine("<span>No Change</span>");
                }
                else if (hint.Type == HintType.Insight)
                {
                    html.AppendLine($"<span>{Utils.Shorten(hint.PercentageChange)}%</span>");
                }
                else if (hint.PercentageChange > 0)
                {
                    html.AppendLine($"<span class=\"negative\">{Utils.Shorten(hint.PercentageChange)}%</span>");
                }
                else
                {
                    html.AppendLine($"<span class=\"positive\">{Utils.Shorten(hint.PercentageChange)}%</span>");
                }
                html.AppendLine("</div>");
                html.AppendLine("</td>");

                html.AppendLine("</tr>");
            }
        }
    }
}
