/*
 * Plain data row holding Google Analytics traffic figures for one URL path, linked to a crawl by
 * WebsiteAuditCrawlId. The figures are pageviews, sessions, bounce and entrance rates, time on
 * page, organic searches and goal results. It has no logic of its own.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics
{
    public class GaUrlData
    {
        public long Id { get; set; }

        public long WebsiteAuditCrawlId { get; set; }

        public string Path { get; set; }

        public long UrlHash { get; set; }

        public long Pageviews { get; set; }

        public long Sessions { get; set; }

        public decimal PageviewsPerSession { get; set; }

        public decimal UniquePageviews { get; set; }

        public decimal BounceRate { get; set; }

        public decimal AvgTimeOnPage { get; set; }

        public decimal EntranceRate { get; set; }

        public long OrganicSearches { get; set; }

        public long GoalCompletionsAll { get; set; }

        public decimal GoalConversionRateAll { get; set; }
    }
}
