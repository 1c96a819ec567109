/*
 * Uploads an audit summary for a crawl to Google Sheets as one spreadsheet with a sheet for each
 * hint section that has hints. InitHintSections loads the hints, drops those that cannot be
 * included or have no matching HintStatistics property, and groups them by section with their URL
 * counts. ExportAuditSummary creates the spreadsheet with all section sheets, then builds a
 * delimited text table per section and pastes it into that sheet's id. Both methods, and GetCount,
 * read counts through one lazily built dictionary of HintStatistics property getters keyed by
 * name. Per-upload Progress reports are folded into one overall percentage raised through
 * CombinedProgress.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleSheets;
using Dalrotix.Core.Hints;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Google.GoogleSheets;

namespace Dalrotix.Core.WebsiteAuditor.Exports;

public class GoogleSheetsAuditSummaryExporter : GoogleSheetsClient
{
    #region constructor

    #region fields

    /// <summary>
    /// The hint statistics getters.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, Func<object, object>>> _hintStatisticsGetters;

    #endregion

    #region constructors

    /// <inheritdoc cref="GoogleSheetsAuditSummaryExporter" />
    internal GoogleSheetsAuditSummaryExporter(
        IProcessDatabaseSession processDatabaseSession,
        WebsiteAuditCrawl websiteAuditCrawl,
        GoogleAccount googleAccount
    )
        : base(processDatabaseSession, websiteAuditCrawl, googleAccount)
    {
        // Built once on first use; its keys are matched directly against hint ids, so a hint whose
        // id has no same-named property gets no count.
        _hintStatisticsGetters = new Lazy<IReadOnlyDictionary<string, Func<object, object>>>(() =>
        {
            return Common.Utilities.FastReflection.GetAllPropertyGetters<HintStatistics>();
        });
    }

    #endregion

    #endregion

    #region Methods

    #region Audit Summary Export

    internal GoogleSheetsUploadResult ExportAuditSummary(string fileName)
    {
        var hintSections = InitHintSections(_websiteAuditCrawl);

        var sheetsDictionary = new Dictionary<string, IGoogleSheetItem>(StringComparer.Ordinal);

        var stage = 1;

        // stage starts at 1 and gains one per section with hints, leaving one extra progress slot
        // for creating the spreadsheet; four such sections give stage = 5.
        foreach (var section in hintSections.Keys)
        {
            if (HasSectionHints(hintSections[section], out var correctedSectionHints))
            {
                var googleSheetItem = new GoogleSheetItem
                {
                    Title = section,
                    ShouldCreateSheet = true
                };
                sheetsDictionary.Add(section, googleSheetItem);
                stage++;
            }
        }

        var credential = GetAuthorisedCredential();

        var sheetsService = InitSheetsService(credential);

        // Prefers the audit record from the main database and falls back to the process database's
        // single audit when that record is missing or has no name.
        var freshCrawl = _mainDatabaseSession.Query(new Core.WebsiteAuditor.Queries.GetWebsiteAuditQuery(_websiteAuditCrawl.WebsiteAuditId));
        if (freshCrawl == null || freshCrawl.Name.IsNullOrEmpty())
        {
            freshCrawl = _processDatabaseSession.Query(new Core.WebsiteAuditor.Queries.GetSingleWebsiteAuditQuery());
        }
        freshCrawl.DeserializeAll();

        var driveService = new GoogleDriveClient(_processDatabaseSession, _websiteAuditCrawl, _googleAccount, freshCrawl, credential);

        if (fileName.IsNullOrWhiteSpace())
        {
            fileName = "Audit Summary";
        }

        // Each upload's share of 100, rounded with Math.Round's default to-even rule: stage 5
        // gives 20, stage 8 gives 100/8 = 12.5, rounded to 12, so eight slots total 96 at
        // completion.
        var percentagePerUpload = (int)Math.Round(100m / stage,0);
        var completedUploads = 0;

        // Maps one upload's 0–100 into its slot: with a slice of 20, one completed upload and the
        // current one at 50 give 20 + 10 = 30.
        Progress += (progress) =>
        {
            var detailedProgress = percentagePerUpload * ((decimal)progress / 100);
            var completedUploadsProgress = completedUploads * percentagePerUpload;

            var overallProgress = detailedProgress + completedUploadsProgress;

            CombinedProgress?.Invoke((int)Math.Round(overallProgress, 0));
        };

        var sheetExportSettings = new GoogleSheetsExportSettings
        {
            SheetName = fileName
        };

        // The later loop reads each section item's SheetId after this call, and uploadResult is
        // the value finally returned.
        var newSpreadsheet = CreateSpreadSheetWithSheetsInFolders(driveService, sheetsService, sheetsDictionary.Values.ToList(), sheetExportSettings, out var uploadResult);

        // Creating the spreadsheet fills the first progress slot.
        completedUploads++;
        Progress?.Invoke(100);

        foreach (var section in hintSections.Keys)
        {
            // Repeats the same filter as the first pass, so every section reaching here has an
            // entry in sheetsDictionary.
            if (HasSectionHints(hintSections[section], out var correctedSectionHints))
            {
                var sheetId = sheetsDictionary[section].SheetId;

                 // The culture's list separator, such as a comma or semicolon, is used between
                 // cells and between the HYPERLINK arguments, and is handed to the paste by
                 // reference.
                 var separator = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

                var Output = new System.Text.StringBuilder();
                Output.Append("Type"); // Warning Type
                Output.Append(separator);
                Output.Append("Importance");
                Output.Append(separator);
                Output.Append("Status"); // Calculated based on Warning Type
                Output.Append(separator);
                Output.Append("URLs"); // How many Urls impacted by hint
                Output.Append(separator);
                Output.Append("Hint");
                Output.Append(separator);
                Output.Append("Description");
                Output.Append(separator);
                Output.Append("Learn More");

                foreach (var hint in correctedSectionHints)
                {
                    Output.Append(Environment.NewLine);

                    var count = GetCount(hint.GetHintId());

                    Output.Append(hint.WarningType.ToString().SplitCamelCase());
                    Output.Append(separator);
                    Output.Append(hint.Importance.ToString().SplitCamelCase());
                    Output.Append(separator);

                    // Status is "Pass" when no URLs are affected; otherwise a verb chosen by
                    // warning type, and only these five types write one.
                    if (count == 0)
                    {
                        Output.Append("Pass");
                        Output.Append(separator);
                    }
                    else
                    {
                        if (hint.WarningType == HintWarningType.Issue)
                        {
                            Output.Append("Fix");
                            Output.Append(separator);
                        }
                        if (hint.WarningType == HintWarningType.Opportunity)
                        {
                            Output.Append("Optimize");
                            Output.Append(separator);
                        }
                        if (hint.WarningType == HintWarningType.PotentialIssue)
                        {
                            Output.Append("Investigate");
                            Output.Append(separator);
                        }
                        if (hint.WarningType == HintWarningType.Insight)
                        {
                            Output.Append("Understand");
                            Output.Append(separator);
                        }
                        if (hint.WarningType == HintWarningType.Diagnostic)
                        {
                            Output.Append("Diagnose");
                            Output.Append(separator);
                        }
                    }

                    Output.Append(count);
                    Output.Append(separator);
                    Output.Append($"\"{hint.Title}\"");
                    Output.Append(separator);
                    // Double quotes are stripped from the description so they cannot end the
                    // quoted field early.
                    var description = hint.Description?.Replace("\"", string.Empty);
                    Output.Append($"\"{description}\"");
                    Output.Append(separator);

                    if (hint.KnowledgeBaseUrl.IsNotNullOrEmpty())
                    {
                        // The link text drops the query string, so "a/b?utm_source=app" displays
                        // as "a/b", while the target keeps it with utm_source switched from app to
                        // sheets; doubled quotes escape the quotes inside the quoted formula
                        // field.
                        var displayUrl = hint.KnowledgeBaseUrl.Contains('?') ? hint.KnowledgeBaseUrl.Substring(0, hint.KnowledgeBaseUrl.IndexOf('?')) : hint.KnowledgeBaseUrl;
                        Output.Append($"\"=HYPERLINK(\"\"{hint.KnowledgeBaseUrl.ToString().Replace("utm_source=app", "utm_source=sheets")}\"\"{separator}\"\"{displayUrl}\"\")\"");
                    }
                    else
                    {
                        // An empty quoted field keeps the Learn More column present when there is
                        // no link.
                        Output.Append("\"\"");
                    }
                }

                PasteStringBuilderToSheet(sheetExportSettings, sheetsService, newSpreadsheet, Output, sheetId, ref separator);

                completedUploads++;
            }
        }

        return uploadResult;
    }

    /// <summary>
    /// Reads a hint's affected-URL count from the crawl's HintStatistics through the getter named
    /// by the hint id; a missing getter, a null value or any exception, including a value that does
    /// not unbox to int, yields 0.
    /// </summary>
    protected int GetCount(string hintId)
    {
        try
        {
            if (!_hintStatisticsGetters.Value.TryGetValue(hintId, out var getter))
            {
                return 0;
            }

            var found = getter(_websiteAuditCrawl.HintStatistics);

            if (found == null)
            {
                return 0;
            }

            return (int)found;
        }
        catch
        {
            // sometimes hint ids don't map on to something
            // on a hint statistics property
            return 0;   
        }
    }

    /// <summary>
    /// Keeps only Hint and ChildHint entries, ordered by CrawlUrls from highest to lowest; the out
    /// list is null for empty input, and empty when nothing matches, and both cases return false.
    /// </summary>
    private static bool HasSectionHints(List<AuditSummaryExport.HintDetails> sectionHints, out List<AuditSummaryExport.HintDetails> sectionHintsByHintType)
    {
        sectionHintsByHintType = null;

        if (sectionHints.Count == 0)
        {
            return false;
        }

        sectionHintsByHintType = sectionHints
            .Where(h => h.Type == HintType.Hint || h.Type == HintType.ChildHint)
            .OrderByDescending(h => h.CrawlUrls)
            .ToList();

        if (sectionHintsByHintType.Count == 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Inits the hint sections.
    /// </summary>
    private Dictionary<string, List<AuditSummaryExport.HintDetails>> InitHintSections(WebsiteAuditCrawl websiteAuditCrawl)
    {
        // The client is built with LicenseType.Unknown, while the shared cache is loaded with the
        // subscription license's type.
        var client = new HintsClient(websiteAuditCrawl, LicenseType.Unknown);
        HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

        var hints = client.FetchAllHints(_processDatabaseSession);

        var hintsDictionary = new Dictionary<string, List<AuditSummaryExport.HintDetails>>(StringComparer.Ordinal);

        // Every listed section is seeded up front with an empty list; sections left empty are
        // later skipped by HasSectionHints.
        hintsDictionary.Add("Crawl Report", new());
        hintsDictionary.Add("Crawl", new());
        hintsDictionary.Add("Internal URLs", new());
        hintsDictionary.Add("Resources", new());
        hintsDictionary.Add("Indexation", new());
        hintsDictionary.Add("Links", new());
        hintsDictionary.Add("On Page", new());
        hintsDictionary.Add("Duplicate Content", new());
        hintsDictionary.Add("Social", new());
        // The Rendered section exists only for browser-type crawls.
        if (websiteAuditCrawl.Settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.Browser)
        {
            hintsDictionary.Add("Rendered", new());
        }

        // Crawls with major version below 5 use the Front-end, Mobile Friendly and Page Speed
        // sections; later ones use Mobile Friendly and Performance.
        if (websiteAuditCrawl.VersionMajor < 5)
        {
            hintsDictionary.Add("Front-end", new());
            hintsDictionary.Add("Mobile Friendly", new());
            hintsDictionary.Add("Page Speed", new());
        }
        else
        {
            hintsDictionary.Add("Mobile Friendly", new());
            hintsDictionary.Add("Performance", new());
        }

        hintsDictionary.Add("Accessibility", new());
        hintsDictionary.Add("Security", new());
        hintsDictionary.Add("XML Sitemaps", new());
        hintsDictionary.Add("International", new());
        hintsDictionary.Add("Organic Search Traffic", new());
        hintsDictionary.Add("AMP", new());
        hintsDictionary.Add("External URLs", new());

        var hintStatistics = websiteAuditCrawl.HintStatistics;

        foreach (var hint in hints)
        {
            if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint))
            {
                continue;
            }

            var hintId = hint.GetHintId();

            // A hint without a matching statistics property is dropped entirely, not listed with a
            // zero count.
            if (!_hintStatisticsGetters.Value.TryGetValue(hintId, out var getter))
            {
                continue;
            }

            var hintItem = new AuditSummaryExport.HintDetails
            {
                CrawlUrls = (int)getter.Invoke(hintStatistics),
                WarningType = hint.WarningType,
                Importance = hint.Importance,
                Type = hint.Type,
                Id = hint.Id,
                KnowledgeBaseUrl = hint.KnowledgeBaseUrl,
                Title = hint.Title
            };

            if (hintItem.Title.IsNullOrEmpty())
            {
                // A missing title is replaced by a placeholder holding the hint id, so the row
                // still identifies the hint.
                hintItem.Title = "NO TITLE FOR " + hint.Id;
            }
            else
            {
                hintItem.Title = HttpUtility.HtmlDecode(hint.Title);
            }

            if (hint.Description.IsNotNullOrEmpty())
            {
                // Removes paragraph and strong tags, turning each closing paragraph into a space,
                // then decodes entities, so "<p>A</p><p>B</p>" becomes "A B ".
                hintItem.Description = HttpUtility.HtmlDecode(hint.Description
                    .Replace("<p>", string.Empty)
                    .Replace("<strong>", string.Empty)
                    .Replace("</strong>", string.Empty)
                    .Replace("</p>", " "));
            }
            else
            {
                hintItem.Description = string.Empty;
            }


            // A hint whose section is not pre-seeded creates its own section.
            if (!hintsDictionary.TryGetValue(hint.Section, out var hintList))
            {
                hintList = new List<AuditSummaryExport.HintDetails>();
                hintsDictionary.Add(hint.Section, hintList);
            }

            hintList.Add(hintItem);
        }

        // Hints filed under "Crawl Report" are shown under the name "Crawl"; the list previously
        // held under "Crawl" is replaced, and any "Content" section a hint created is dropped.
        hintsDictionary["Crawl"] = hintsDictionary["Crawl Report"];
        hintsDictionary.Remove("Crawl Report");
        hintsDictionary.Remove("Content");

        return hintsDictionary;
    }

    #endregion

    #endregion
}
