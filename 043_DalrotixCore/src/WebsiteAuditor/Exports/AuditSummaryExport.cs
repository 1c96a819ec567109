/*
 * Builds an Excel summary of a website audit crawl, with one worksheet per hint section listing
 * each hint's type, importance, status, URL count, description and knowledge-base link. Generate
 * reuses a saved export when one already exists and otherwise calls Export. Export runs
 * BuildSheets and then saves the workbook inside the base class's Export wrapper. BuildSheets
 * reads the crawl's hints and statistics, groups them by section into HintDetails rows and writes
 * the sheets. The crawl stored in _websiteAuditCrawl is shared state: Generate refreshes it, and
 * Export's work reads it.
 */
using System.Web;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class AuditSummaryExport : HintsExporter
{
    readonly long _websiteAuditCrawlId;
    /// <summary>
    /// Not readonly because Generate replaces it, so that a later Export builds from the crawl that
    /// Generate was given.
    /// </summary>
    WebsiteAuditCrawl _websiteAuditCrawl;
    readonly IProcessDatabaseSession _databaseSession;

    public AuditSummaryExport(Serilog.ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession) : base(logger, websiteAuditCrawl, databaseSession)
    {
        _websiteAuditCrawlId = websiteAuditCrawl.Id;
        _websiteAuditCrawl = websiteAuditCrawl;
        _databaseSession = databaseSession;
    }

    internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
    {
        var fileSavePath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "summary");

        _websiteAuditCrawl = websiteAuditCrawl;

        try
        {
            // If checking for a saved file throws, the error is logged and control falls through
            // to a full regeneration rather than failing the request.
            if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(fileSavePath))
            {
                return SendFile(fileSavePath);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to check for an existing audit summary export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
        }

        return Export(fileSavePath);
    }

    internal override string Export(string fileSavePath)
    {
        // Errors inside the action are logged and swallowed, so the path is returned even when
        // nothing was saved there.
        Export(() =>
        {
            try
            {
                var step = 1;

                // Only the first two messages use the counter, as steps 1 and 2; the completion
                // message reports 17 of 17 directly.
                SendMessage("Starting Audit Summary", step++, 17);
                
                BuildSheets(_websiteAuditCrawl);

                SendMessage("Saving Audit Summary Export", step++, 17);
                Save(fileSavePath);

                SendMessage("Completed Audit Summary Export", 17, 17);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to generate audit summary export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            }
        });
        return fileSavePath;
    }

    void BuildSheets(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // Both the client and the cache load use the Pro licence type, so the hint set does not
        // depend on the caller's licence.
        var hintsClient = new HintsClient(websiteAuditCrawl, LicenseType.Pro);

        HintsClient.LoadCache(websiteAuditCrawl, _databaseSession, LicenseType.Pro);
        var hints = hintsClient.FetchAll();

        var sections = new Dictionary<string, List<HintDetails>>(StringComparer.Ordinal);
        // Maps hint ids to getters on HintStatistics; a hint's URL count is read from the property
        // whose name matches its id.
        var fields = FastReflection.GetAllPropertyGetters<HintStatistics>();

        sections.Add("Crawl Report", new List<HintDetails>());
        sections.Add("Crawl", new List<HintDetails>());
        sections.Add("Internal URLs", new List<HintDetails>());
        sections.Add("Resources", new List<HintDetails>());
        sections.Add("Indexation", new List<HintDetails>());
        sections.Add("Links", new List<HintDetails>());
        sections.Add("On Page", new List<HintDetails>());
        sections.Add("Duplicate Content", new List<HintDetails>());
        sections.Add("Social", new List<HintDetails>());

        // Section names depend on the crawl: browser crawls add "Rendered", and crawls with major
        // version below 5 use "Front-end" and "Page Speed" where later ones use "Performance".
        if (websiteAuditCrawl.Settings.CrawlerType == CrawlerType.Browser)
        {
            sections.Add("Rendered", new List<HintDetails>());
        }

        if (websiteAuditCrawl.VersionMajor < 5)
        {
            sections.Add("Front-end", new List<HintDetails>());
            sections.Add("Mobile Friendly", new List<HintDetails>());
            sections.Add("Page Speed", new List<HintDetails>());
        }
        else
        {
            sections.Add("Mobile Friendly", new List<HintDetails>());
            sections.Add("Performance", new List<HintDetails>());
        }
        
        sections.Add("Accessibility", new List<HintDetails>());
        sections.Add("Security", new List<HintDetails>());
        sections.Add("XML Sitemaps", new List<HintDetails>());
        sections.Add("International", new List<HintDetails>());
        sections.Add("Organic Search Traffic", new List<HintDetails>());
        sections.Add("AMP", new List<HintDetails>());
        sections.Add("External URLs", new List<HintDetails>());

        var statistics = websiteAuditCrawl.HintStatistics;

        foreach (var hint in hints)
        {
            if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint, false))
            {
                continue;
            }

            var hintId = hint.GetHintId();

            // A hint whose id has no matching statistics property is skipped, since it has no
            // count to show.
            if (!fields.TryGetValue(hintId, out var func))
            {
                continue;
            }
            
            var hintSection = new HintDetails
            {
                CrawlUrls = (int)func(statistics),
                WarningType = hint.WarningType,
                Importance = hint.Importance,
                Type = hint.Type,
                Id = hint.GetHintId(),
                KnowledgeBaseUrl = hint.KnowledgeBaseUrl,
                Title = hint.Title,
            };

            // A missing title becomes a placeholder built from the raw Id, keeping the row visible
            // instead of blank.
            if (hintSection.Title.IsNullOrEmpty())
            {
                hintSection.Title = $"NO TITLE FOR {hint.Id}";
            }
            else
            {
                hintSection.Title = HttpUtility.HtmlDecode(hint.Title);
            }

            if (hint.Description.IsNotNullOrEmpty())
            {
                // Paragraph and bold tags are stripped, with each closing paragraph turned into a
                // space, before decoding entities; "<p>Use &amp; fix</p>" becomes "Use & fix ".
                hintSection.Description = HttpUtility.HtmlDecode(hint.Description.Replace("<p>", string.Empty).Replace("<strong>", string.Empty).Replace("</strong>", string.Empty).Replace("</p>", " "));
            }
            else
            {
                hintSection.Description = string.Empty;
            }

            // Sections not registered above are created on first use, so no hint is lost for
            // having an unexpected section name.
            if (!sections.TryGetValue(hint.Section, out var section))
            {
                section = new List<HintDetails>();
                sections.Add(hint.Section, section);
            }

            section.Add(hintSection);
        }

        // Hints filed under "Crawl Report" are shown on the "Crawl" sheet; this assignment
        // replaces the list that was under "Crawl".
        sections["Crawl"] = sections["Crawl Report"];
        sections.Remove("Crawl Report");
        sections.Remove("Content");

        foreach (var sectionKey in sections.Keys)
        {
            var section = sections[sectionKey];

            // A sheet is created only for a non-empty section that HintsClient allows for these
            // settings, statistics and version.
            if (section.Count == 0 || !HintsClient.CanIncludeHintSection(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, sectionKey, false, websiteAuditCrawl.VersionMajor))
            {
                continue;
            }

            // Keeps plain hints and child hints only, with the most affected first by CrawlUrls.
            var hints2 = section.Where(h => h.Type == HintType.Hint || h.Type == HintType.ChildHint).OrderByDescending(h => h.CrawlUrls).ToList();

            if (hints2.Count == 0)
            {
                continue;
            }

            // Row 1 holds the headers, so data rows start at 2.
            AddNewWorkSheet(sectionKey);

            AddColumnHeader("Type", 1);
            AddColumnHeader("Importance", 2);
            AddColumnHeader("Status", 3);
            AddColumnHeader("URLs", 4);
            AddColumnHeader("Hint", 5);
            AddColumnHeader("Description", 6);
            AddColumnHeader("Learn More", 7);

            var row = 2;

            foreach (var hint in hints2)
            {
                int urlCount = GetCount(hint.Id);
                
                this.AddCellValue(row, 1, hint.WarningType.ToString().SplitCamelCase());
                this.AddCellValue(row, 2, hint.Importance.ToString().SplitCamelCase());

                // A zero count shows "Pass" whatever the warning type; otherwise the status
                // follows the warning type, and any type not listed here leaves the Status cell
                // empty.
                if (urlCount == 0)
                {
                    this.AddCellValue(row, 3, "Pass");
                }
                else if (hint.WarningType == HintWarningType.Issue)
                {
                    this.AddCellValue(row, 3, "Fix");
                }
                else if (hint.WarningType == HintWarningType.Opportunity)
                {
                    this.AddCellValue(row, 3, "Optimize");
                }
                else if (hint.WarningType == HintWarningType.PotentialIssue)
                {
                    this.AddCellValue(row, 3, "Investigate");
                }
                else if (hint.WarningType == HintWarningType.Insight)
                {
                    this.AddCellValue(row, 3, "Understand");
                }
                else if (hint.WarningType == HintWarningType.Diagnostic)
                {
                    this.AddCellValue(row, 3, "Diagnose");
                }

                this.AddCellValue(row, 4, urlCount);
                this.AddCellValue(row, 5, hint.Title);
                this.AddCellValue(row, 6, hint.Description);
                // A hint without a knowledge base article gets no link, as in the Google Sheets summary.
                if (hint.KnowledgeBaseUrl.IsNotNullOrEmpty())
                {
                    AddLink(row, 7, "Learn more about " + hint.Title, hint.KnowledgeBaseUrl);
                }

                row++;
            }
        }
    }

    /// <summary>
    /// One hint's row data for a sheet. GetHintId removes a leading "GA4" from Id, so "GA4Sessions"
    /// gives "Sessions", letting those hints match the same statistics property names as other
    /// hints.
    /// </summary>
    public class HintDetails
    {
        public string Id { get; set; }
        public HintWarningType WarningType { get; set; }
        public HintType Type { get; set; }
        public HintImportance Importance { get; set; }
        public string KnowledgeBaseUrl { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int CrawlUrls { get; set; }
        public int UrlsChange { get; set; }
        public decimal PercentageChange { get; set; }

        public string GetHintId()
        {
            if (Id.StartsWith("GA4", StringComparison.Ordinal))
            {
                return Id[3..];
            }

            return Id;
        }
    }
}
