using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;

using Dalrotix.Core.Hints;
using Dalrotix.Common.Utilities;
using Dalrotix.License.Abstractions;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Common.Extensions;
using System.Linq;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl
{
    public class CrawlCompareReport
    {
        private readonly IMainDatabaseSession _mainDatabaseSession;
        private readonly ILogger _logger;

        public CrawlCompareReport(IMainDatabaseSession mainDatabaseSession, ILogger logger)
        {
            _mainDatabaseSession = mainDatabaseSession;
            _logger = logger.ForContext(GetType());
        }

        /// <summary>
        /// Returns the sparkline data cached for the crawl, loading it into the cache on a miss. It
        /// never returns null: if loading still finds nothing, an empty ordinal dictionary comes
        /// back.
        /// </summary>
        private Dictionary<string, SparklineData> GetHistoricData(WebsiteAuditCrawl websiteAuditCrawl)
        {
            var dat = HistoricalHintDataCache.GetAll(websiteAuditCrawl.Id);

            if (dat == null)
            {
                var crawlCache = new HistoricalHintDataCache(ProcessDatabaseSession.CreateOrGet(websiteAuditCrawl, _logger));
                crawlCache.LoadCache(websiteAuditCrawl.Id, websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor);
                
                dat = HistoricalHintDataCache.GetAll(websiteAuditCrawl.Id);
                
                if (dat == null)
                    return new Dictionary<string, SparklineData>(StringComparer.Ordinal);
            }
            
            return dat;
        }
        
        public CompareReportResponse Compare(long websiteAuditCrawlIdOne, long websiteAuditCrawlIdTwo, bool includeUnchanged = false)
        {
            var websiteAuditCrawlOne = _mainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlIdOne));

            websiteAuditCrawlOne.DeserializeAll();

            websiteAuditCrawlOne.HistoricalHintData = GetHistoricData(websiteAuditCrawlOne);

            var websiteAuditCrawlTwo = _mainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlIdTwo));
            websiteAuditCrawlTwo.DeserializeAll();

            websiteAuditCrawlTwo.HistoricalHintData = GetHistoricData(websiteAuditCrawlTwo);

            var leftHintStatistics = websiteAuditCrawlOne.HintStatistics;
            var rightHintStatistics = websiteAuditCrawlTwo.HintStatistics;

            var response = new CompareReportResponse();

            // check whether both crawls used the same settings
            response.IsSameSettings = true;

            if (websiteAuditCrawlOne.Settings.CrawlerType != websiteAuditCrawlTwo.Settings.CrawlerType)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoSampleCrawl != websiteAuditCrawlTwo.Settings.DoSampleCrawl)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.AuditType != websiteAuditCrawlTwo.Settings.AuditType)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.MaximumPagesToCrawl != websiteAuditCrawlTwo.Settings.MaximumPagesToCrawl)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.MaximumCrawlDepth != websiteAuditCrawlTwo.Settings.MaximumCrawlDepth)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.RespectRobotsDirectives != websiteAuditCrawlTwo.Settings.RespectRobotsDirectives)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoFrontend != websiteAuditCrawlTwo.Settings.DoFrontend)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoMobileAnalysis != websiteAuditCrawlTwo.Settings.DoMobileAnalysis)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoResourceAnalysis != websiteAuditCrawlTwo.Settings.DoResourceAnalysis)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoAmpAnalysis != websiteAuditCrawlTwo.Settings.DoAmpAnalysis)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoInternationalAnalysis != websiteAuditCrawlTwo.Settings.DoInternationalAnalysis)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoSitemapAnalysis != websiteAuditCrawlTwo.Settings.DoSitemapAnalysis)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoGoogleAnalytics != websiteAuditCrawlTwo.Settings.DoGoogleAnalytics)
            {
                response.IsSameSettings = false;
            }
            else if (websiteAuditCrawlOne.Settings.DoGoogleSearchConsole != websiteAuditCrawlTwo.Settings.DoGoogleSearchConsole)
            {
                response.IsSameSettings = false;
            }

            // The hint catalogue and cache are built from the first crawl only. Hints that exist
            // only in the second crawl are not listed.
            var hintsClient = new HintsClient(websiteAuditCrawlOne, LicenseType.Enterprise);
            var databaseSession = ProcessDatabaseSession.CreateOrGet(websiteAuditCrawlOne, _logger);
            HintsClient.LoadCache(websiteAuditCrawlOne, databaseSession, LicenseType.Pro);

            var hints = hintsClient.FetchHintsAndInsights();

            var compareReportHintsBySection = new Dictionary<string, List<CompareReportHint>>(StringComparer.Ordinal);

            var leftPropertyGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

            // Sections are seeded in display order. The loop at the end walks the dictionary in
            // this order, and sections that end up empty are skipped there.
            compareReportHintsBySection.Add("Crawl Report", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Crawl", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Internal URLs", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Resources", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Indexation", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Links", new List<CompareReportHint>());
            compareReportHintsBySection.Add("On Page", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Content", new List<CompareReportHint>());

            // "Rendered" is seeded when either crawl used the Chrome crawler.
            if (websiteAuditCrawlOne.Settings.CrawlerType == CrawlerType.Browser || websiteAuditCrawlTwo.Settings.CrawlerType == CrawlerType.Browser)
            {
                compareReportHintsBySection.Add("Rendered", new List<CompareReportHint>());
            }

            // Only the first crawl's major version decides which front-end and performance
            // sections are seeded.
            if (websiteAuditCrawlOne.VersionMajor < 5)
            {
                compareReportHintsBySection.Add("Front-end", new List<CompareReportHint>());
                compareReportHintsBySection.Add("Mobile Friendly", new List<CompareReportHint>());
                compareReportHintsBySection.Add("Page Speed", new List<CompareReportHint>());
            }
            else
            {
                compareReportHintsBySection.Add("Mobile Friendly", new List<CompareReportHint>());
                compareReportHintsBySection.Add("Performance", new List<CompareReportHint>());
            }

            compareReportHintsBySection.Add("Accessibility", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Security", new List<CompareReportHint>());
            compareReportHintsBySection.Add("XML Sitemaps", new List<CompareReportHint>());
            compareReportHintsBySection.Add("International", new List<CompareReportHint>());
            compareReportHintsBySection.Add("Organic Search Traffic", new List<CompareReportHint>());
            compareReportHintsBySection.Add("AMP", new List<CompareReportHint>());
            compareReportHintsBySection.Add("External URLs", new List<CompareReportHint>());

            foreach (var hint in hints)
            {
                if (string.Equals(hint.Id, "UncrawledURLs", StringComparison.Ordinal))
                {
                    continue;
                }

                // A hint has to be includable for both crawls' settings and statistics. Otherwise
                // the counts would compare a check against one that never ran.
                if (!HintsClient.CanIncludeHint(websiteAuditCrawlOne.Settings, websiteAuditCrawlOne.HintStatistics, hint, false))
                {
                    continue;
                }

                if (!HintsClient.CanIncludeHint(websiteAuditCrawlTwo.Settings, websiteAuditCrawlTwo.HintStatistics, hint, false))
                {
                    continue;
                }

                string id = hint.GetHintId();

                // Each hint id must match a HintStatistics property name. Hints without a matching
                // property have no count to compare and are skipped.
                if (!leftPropertyGetters.TryGetValue(id, out var getter))
                {
                    continue;
                }

                var h = new CompareReportHint();

                // Both counts are read with the same getter, so the left and right values refer to
                // the same statistic.
                h.FirstWebsiteAuditCrawlUrls = (int)getter(leftHintStatistics);
                h.SecondWebsiteAuditCrawlUrls = (int)getter(rightHintStatistics);

                // Unchanged hints are dropped here unless includeUnchanged is set. Unchanged
                // insights are always kept.
                if (!includeUnchanged && hint.Type == HintType.Hint && h.FirstWebsiteAuditCrawlUrls == h.SecondWebsiteAuditCrawlUrls)
                {
                    continue;
                }

                // Equal counts must end up at exactly zero, because the grouping below treats
                // PercentageChange == 0 as "unchanged".
                if (h.FirstWebsiteAuditCrawlUrls == h.SecondWebsiteAuditCrawlUrls)
                {
                    h.UrlsChange = 0;
                    h.PercentageChange = 0m;
                }
                else if (h.FirstWebsiteAuditCrawlUrls == 0 && h.SecondWebsiteAuditCrawlUrls > 0)
                {
                    // right is bigger then left, but left is 0, which would cause divide by 0
                    h.UrlsChange = h.SecondWebsiteAuditCrawlUrls - h.FirstWebsiteAuditCrawlUrls;
                    // With no URLs in the first crawl, a ratio can't be taken, so any rise is
                    // reported as a flat 100 percent, whatever the count.
                    h.PercentageChange = 100m;
                }
                else if (h.FirstWebsiteAuditCrawlUrls > 0 && h.SecondWebsiteAuditCrawlUrls == 0)
                {
                    // right is 0 but left is bigger
                    h.UrlsChange = h.SecondWebsiteAuditCrawlUrls - h.FirstWebsiteAuditCrawlUrls;
                    // Dropping to zero is always -100 percent, which is the same value the general
                    // ratio would give.
                    h.PercentageChange = -100m;
                }
                else
                {
                    h.UrlsChange = h.SecondWebsiteAuditCrawlUrls - h.FirstWebsiteAuditCrawlUrls;
                    var decimalPercent = (decimal)h.SecondWebsiteAuditCrawlUrls / (decimal)h.FirstWebsiteAuditCrawlUrls * 100;
                    // Worked example: 40 URLs before and 50 after gives 50 / 40 * 100 - 100 =
                    // 25.00; 50 before and 40 after gives -20.00. Midpoints round away from zero.
                    h.PercentageChange = Math.Round(decimalPercent - 100, 2, MidpointRounding.AwayFromZero);
                }

                h.WarningType = hint.WarningType;
                h.Type = hint.Type;
                    
                h.Id = hint.Id;
                h.Title = hint.Title;
                if (h.Title.IsNullOrEmpty())
                {
                    h.Title = "NO TITLE FOR " + hint.Id;
                }
                h.Description = hint.Description;

                // A section that wasn't seeded above is added the first time it is seen, so it
                // appears after all the seeded sections.
                if (!compareReportHintsBySection.TryGetValue(hint.Section, out var compareHintsList))
                {
                    compareHintsList = new List<CompareReportHint>();

                    compareReportHintsBySection.Add(hint.Section, compareHintsList);
                }

                compareHintsList.Add(h);
            }

            // Hints filed under "Crawl Report" are shown under the "Crawl" name. Anything already
            // added under "Crawl" is replaced rather than merged. The key is then removed, so the
            // reindexing happens after the loop, once every hint has been sorted.
            compareReportHintsBySection["Crawl"] = compareReportHintsBySection["Crawl Report"];
            compareReportHintsBySection.Remove("Crawl Report");

            response.FirstWebsiteAuditCrawl = websiteAuditCrawlOne;
            response.SecondWebsiteAuditCrawl = websiteAuditCrawlTwo;

            // Finished is read with .Value, so both crawls must have a finish time or this throws.
            response.FirstCrawlDate = websiteAuditCrawlOne.Finished.Value;
            response.SecondCrawlDate = websiteAuditCrawlTwo.Finished.Value;

            // now build response
            foreach (var sectionData in compareReportHintsBySection)
            {
                var section = new CompareReportHintSection();

                // start with insights that increased
                section.Insights.AddRange(
                    sectionData.Value.Where(h => h.Type == HintType.Insight && h.PercentageChange > 0m)
                        .OrderBy(h => h.PercentageChange)
                        .ThenBy(h => h.Title, StringComparer.Ordinal));

                // now insights that decreased
                section.Insights.AddRange(
                    sectionData.Value.Where(h => h.Type == HintType.Insight && h.PercentageChange < 0m)
                        .OrderBy(h => h.PercentageChange)
                        .ThenBy(h => h.Title, StringComparer.Ordinal));

                // now unchanged insights
                section.Insights.AddRange(
                    sectionData.Value.Where(h => h.Type == HintType.Insight && h.PercentageChange == 0)
                        .OrderByDescending(h => h.FirstWebsiteAuditCrawlUrls)
                        .ThenBy(h => h.Title, StringComparer.Ordinal));

                // hints that increased
                section.Hints.AddRange(
                    sectionData.Value.Where(h => h.Type == HintType.Hint && h.PercentageChange > 0m)
                        .OrderBy(h => h.PercentageChange)
                        .ThenBy(h => h.Title, StringComparer.Ordinal));

                // now hints that decreased
                section.Hints.AddRange(
                    sectionData.Value.Where(h => h.Type == HintType.Hint && h.PercentageChange < 0m)
                        .OrderBy(h => h.PercentageChange)
                        .ThenBy(h => h.Title, StringComparer.Ordinal));

                // now unchanged hints
                if (includeUnchanged)
                {
                    section.Hints.AddRange(
                        sectionData.Value.Where(h => h.Type == HintType.Hint && h.PercentageChange == 0)
                            .OrderByDescending(h => h.FirstWebsiteAuditCrawlUrls)
                            .ThenBy(h => h.Title, StringComparer.Ordinal));
                }

                // A section with nothing to show is left out, including any seeded section.
                if ((section.Insights.Count == 0) && (section.Hints.Count == 0))
                {
                    continue;
                }

                section.Name = sectionData.Key;

                response.Sections.Add(section);
            }

            return response;
        }

        public class CompareReportResponse
        {
            public WebsiteAuditCrawl FirstWebsiteAuditCrawl { get; set; }

            public WebsiteAuditCrawl SecondWebsiteAuditCrawl { get; set; }

            public DateTime FirstCrawlDate { get; set; }

            public DateTime SecondCrawlDate { get; set; }

            public bool IsSameSettings { get; set; }

            public List<CompareReportHintSection> Sections { get; set; }

            public CompareReportResponse()
            {
                Sections = new List<CompareReportHintSection>();
            }
        }

        public class CompareReportHintSection
        {
            public string Name { get; set; }

            public List<CompareReportHint> Insights { get; set; }
            public List<CompareReportHint> Hints { get; set; }

            public CompareReportHintSection()
            {
                Insights = new List<CompareReportHint>();
                Hints = new List<CompareReportHint>();
            }
        }

        public class CompareReportHint
        {
            public string Id { get; set; }
            public HintWarningType WarningType { get; set; }
            public HintType Type { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public int FirstWebsiteAuditCrawlUrls { get; set; }
            public int SecondWebsiteAuditCrawlUrls { get; set; }
            public int UrlsChange { get; set; }
            public decimal PercentageChange { get; set; }
        }
    }
}
