/*
 * Builds the HTML for a bulk-export dropdown for one crawl and returns it as a string. Execute
 * loads the crawl row, deserializes it, and gets its hints of type Hint sorted by title. It then
 * writes three nested wrapper divs and calls AddMenuItem once per section label. Each section
 * becomes a submenu with an ALL URLs entry, plus one entry for each hint of that section that
 * CanIncludeHint accepts and whose statistic is nonzero. Entries call loadHintExport in the page
 * with an id.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Hints;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetBulkExportMenu : IDatabaseQuery<string>
{
    private readonly long _websiteAuditCrawlId;

    public GetBulkExportMenu(long websiteAuditCrawlId) => _websiteAuditCrawlId = websiteAuditCrawlId;

    public string Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // LIMIT 1 with FirstOrDefault yields one crawl, or null when the id has no row.
        var sql = "SELECT * FROM WebsiteAuditCrawl WHERE Id = @Id LIMIT 1";

        var websiteAuditCrawl = connection
            .Query<WebsiteAuditCrawl>(sql, new { Id = _websiteAuditCrawlId }, transaction)
            .FirstOrDefault();

        websiteAuditCrawl?.DeserializeAll();

        // Where and OrderBy are deferred, so the filter and the alphabetical sort rerun each time
        // AddMenuItem enumerates hints, once per section.
        var hints = new HintsClient(websiteAuditCrawl, License.Abstractions.LicenseType.Free)
            .FetchAllHints(null)
            .Where(h => h.Type == HintType.Hint)
            .OrderBy(h => h.Title);

        var html = new StringBuilder();
        // Opens three nested divs, which the appends at the end of Execute close in reverse order,
        // matched by the 1, 2 and 3 markers.
        html.Append("<div class=\"ui menu\" id=\"bulk-export-menu\">");
        html.Append("<div class=\"ui dropdown item\">");
        html.Append("Bulk Exports <i class=\"dropdown icon\"></i>");
        html.Append("<div class=\"menu\">");

        // Section labels are compared to Hint.Section by exact, case-sensitive string equality.
        // Every section's ALL URLs entry exports the InternalUrls id.
        AddMenuItem(websiteAuditCrawl, html, hints, "Internal URLs", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Links", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Indexability", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Redirects", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "On Page", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Duplicate Content", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "XML Sitemaps", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Response vs Render", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Security", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Performance", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Code Coverage", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Page Resources", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Structured Data", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Accessibility", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "AMP", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "International", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Search Traffic", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Keywords", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "External", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Spelling Errors", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Content Extraction", "InternalUrls");
        AddMenuItem(websiteAuditCrawl, html, hints, "Content Search", "InternalUrls");

        // Close the Bulk Exports menu
        html.Append("</div><!-- 3 -->");
        html.Append("</div><!-- 2 -->");
        html.Append("</div><!-- 1 -->");

        return html.ToString();
    }

    private void AddMenuItem(WebsiteAuditCrawl websiteAuditCrawl, StringBuilder html, IEnumerable<Hint> hints, string hintSection, string mainHintId)
    {
        var hintStatistics = websiteAuditCrawl.HintStatistics;

        // Property getters for HintStatistics, looked up below by each hint's id.
        var propertyGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

        // Open the menu section
        html.Append("<div class=\"item\"><!-- 1.1 -->");
        html.Append("<i class=\"dropdown icon\"></i>");
        html.Append($"<span class=\"text\">{hintSection}</span>");
        html.Append("<div class=\"menu\"><!-- 1.2 -->");

        // ALL URLs is written even when no hint of the section qualifies.
        html.Append($"<div class=\"item\" ng-click=\"loadHintExport('{mainHintId}')\">ALL URLs</div>");

        foreach (var hint in hints)
        {
            if (hint.Section != hintSection)
            {
                continue;
            }

            // Filter out hints which are not applicable
            if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint, false))
            {
                continue;
            }

            // Get the hint id statistic
            var hintId = hint.GetHintId();

            // A hint appears only when a getter exists for its id and the value, unboxed as int,
            // is nonzero. A statistic of 12 adds the entry, while 0 or a missing property drops
            // it. The unboxing requires the property to hold an int.
            if (propertyGetters.TryGetValue(hintId, out var getter) && (int)getter(hintStatistics) != 0)
            {
                html.Append($"<div class=\"item\" ng-click=\"loadHintExport('{hint.Id}')\">{hint.Title}</div>");
            }
        }

        // Close Menu Section
        html.Append("</div><!-- 1.2 -->");
        html.Append("</div><!-- 1.1 -->");
    }
}
