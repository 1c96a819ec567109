using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Hints;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.UI;

public sealed class GetQuickLinksMenu
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;

    public GetQuickLinksMenu(WebsiteAuditCrawl websiteAuditCrawl)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
    }

    /// <summary>
    /// Builds the "URL Reports" dropdown from the embedded quick-links menu. A hint appears only if
    /// it exists in the fetched hints and passes CanIncludeHint, and a group with no surviving
    /// entries is left out entirely.
    /// </summary>
    public string Build(IProcessDatabaseSession processDatabaseSession)
    {
        var hintsClient = new HintsClient(_websiteAuditCrawl, LicenseType.Desktop);

        var hints = hintsClient.FetchAllHints(processDatabaseSession);

        var html = new StringBuilder();
        html.Append("<div class=\"ui menu\" id=\"bulk-export-menu\">");

        html.Append("<div class=\"ui dropdown item\">");
        html.Append("URL Reports <i class=\"dropdown icon\"></i>");
        html.Append("<div class=\"menu\">");
        foreach (var item in MenuItems)
        {
            // The rendered-versus-response group only applies to headless crawls, so it is dropped
            // for any other crawler type.
            if (string.Equals(item.Title, "Rendered vs Response",
                    StringComparison.Ordinal)
                && _websiteAuditCrawl.Settings.CrawlerType != CrawlerType.Browser)
            {
                continue;
            }

            if (string.Equals(item.Title, "Links", StringComparison.Ordinal))
            {
                continue;
            }

            AddMenuItem(item, html, hints);
        }

        html.Append("</div>");
        html.Append("</div>");
        html.Append("</div>");
        return html.ToString();
    }

    private void AddMenuItem(MenuItem item, StringBuilder html, IEnumerable<Hint> hints)
    {
        var hintStatistics = _websiteAuditCrawl.HintStatistics;
        var propertyGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();
        var subMenuHtml = new StringBuilder();
        foreach (var subMenuItem in item.SubMenuItems)
        {
            var hint = hints.FirstOrDefault(h => string.Equals(h.Id, subMenuItem.HintId, StringComparison.Ordinal));
            if (hint == null)
            {
                continue;
            }

            if (!HintsClient.CanIncludeHint(_websiteAuditCrawl.Settings, hintStatistics, hint, false))
            {
                continue;
            }

            // AltHintId, when set, picks the statistics property used for the count, but the click
            // handler below still receives the original HintId.
            var hintId = subMenuItem.AltHintId.IsNotNullOrEmpty() ? subMenuItem.AltHintId : subMenuItem.HintId;

            int count;
            // A hint id with no matching HintStatistics property gets -1, which shows no count and
            // does not disable the entry. Only a real zero disables it.
            if (propertyGetters.TryGetValue(hintId, out var getter))
            {
                // The cast assumes the getter returns a boxed int. A property of any other type
                // throws here.
                count = (int)getter(hintStatistics);
            }
            else
            {
                count = -1;
            }

            var disabled = count == 0 ? " disabled" : string.Empty;

            var subMenuTitle = subMenuItem.Title.IsNullOrEmpty()
                ? hint.Title
                : subMenuItem.Title;

            // Spelling errors open the data explorer rather than the hint URL view, and are only
            // listed when the spell checker is on.
            if (string.Equals(hint.Id, "SpellingErrors", StringComparison.Ordinal))
            {
                if (_websiteAuditCrawl.Settings.SpellChecker)
                {
                    subMenuHtml.Append($"<a class=\"item {disabled}\" href=\"#/reports/data-explorer?hint=SpellingErrors\">Spelling Errors");

                    if (count > -1)
                    {
                        subMenuHtml.Append(CultureInfo.InvariantCulture, $" ({count})");
                    }
                    subMenuHtml.Append("</a>");
                }
            }
            else
            {
                subMenuHtml.Append($"<div class=\"item {disabled}\" ng-click=\"viewHintUrls('{subMenuItem.HintId}')\">{subMenuTitle}");
                if (count > -1)
                {
                    subMenuHtml.Append(CultureInfo.InvariantCulture, $" ({count})");
                }
                subMenuHtml.Append("</div>");
            }
        }

        // Checking for an empty group here keeps a dropdown header with no entries out of the
        // menu.
        if (subMenuHtml.Length == 0)
        {
            return;
        }

        var finalHtml = new StringBuilder();
        finalHtml.Append("<div class=\"item\">");
        finalHtml.Append("<i class=\"dropdown icon\"></i>");
        finalHtml.Append($"<span class=\"text\">{item.Title}</span>");
        finalHtml.Append("<div class=\"menu\">");
        finalHtml.Append(subMenuHtml.ToString());
        finalHtml.Append("</div>");
        finalHtml.Append("</div>");

        html.Append(finalHtml.ToString());
    }

    /// <summary>
    /// The menu is loaded from the embedded resource once per process. A missing or malformed
    /// resource fails type initialisation.
    /// </summary>
    private static readonly List<MenuItem> MenuItems = InitJson();

    private static List<MenuItem> InitJson()
    {
        var json = EmbeddedResourceExtensions.EmbeddedResourceToString("Dalrotix.Core.WebsiteAuditor.UI.quicklinks.json", null).AsMemory();
        return JsonHelper.Deserialize<Menu>(json, DefaultJsonSerializerOptions.PascalJsonSerializerOptions).Items;
    }

    public class Menu
    {
        public List<MenuItem> Items { get; set; }
    }

    public class MenuItem
    {
        public MenuItem()
        {
            SubMenuItems = new List<SubMenuItem>();
        }

        public string Title { get; set; }

        public List<SubMenuItem> SubMenuItems { get; set; }
    }

    public class SubMenuItem
    {
        public string Title { get; set; }
        public string HintId { get; set; }
        public string AltHintId { get; set; }
        public int Urls { get; set; }
    }
}
