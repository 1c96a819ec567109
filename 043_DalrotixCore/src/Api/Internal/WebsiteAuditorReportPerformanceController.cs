/*
 * Exposes performance report data for a website audit crawl. Four endpoints hand a timing
 * aggregate query to a shared base helper, covering time to first byte or download time, either
 * overall or by depth. Three return one named hint section, with each hint's score and URL count
 * read from the crawl's HintStatistics by property name.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Performance.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Internal;

public class WebsiteAuditorReportPerformanceController : BaseController
{
    [HttpGet]
    public IActionResult TimeToFirstByteAggregateByDepth()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(new TimeToFirstByteAggregateByDepthQuery());
    }
    
    [HttpGet]
    public IActionResult DownloadTimeAggregateByDepth()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(new DownloadTimeAggregateByDepthQuery());
    }
    
    [HttpGet]
    public IActionResult TimeToFirstByteAggregate()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(new TimeToFirstByteAggregateQuery());
    }
    
    [HttpGet]
    public IActionResult DownloadTimeAggregate()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(new DownloadTimeAggregateQuery());
    }

    [HttpGet]
    public IActionResult MobileHints()
    {
        return this.Json(Hints("Mobile Rendering"));
    }

    [HttpGet]
    public IActionResult SiteSpeedUrlHints()
    {
        return this.Json(Hints("Site Speed - URL Hints"));
    }

    [HttpGet]
    public IActionResult SiteSpeedResourceHints()
    {
        return this.Json(Hints("Site Speed - Resource Hints"));
    }

    /// <summary>
    /// Keeps only hints whose id ends in Urls and whose HintStatistics has both that property and
    /// the matching Score property; every other hint is dropped.
    /// </summary>
    private IEnumerable<Hint> Hints(string sectionName)
    {
        var request = this.GetModel<WebsiteAuditCrawlRequest>();
        var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
        var client = new HintsClient(crawl);
        HintsClient.LoadCache(crawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
        var hints = client.FetchSectionHints(sectionName);
        var stats = crawl.HintStatistics;
        // Getters are looked up by property name, which is how hint ids are matched to statistics.
        var getters = FastReflection.GetAllPropertyGetters<HintStatistics>();

        var hintsToUse = new List<Hint>();
        foreach (var hint in hints)
        {
            var id = hint.GetHintId();

            if (!id.EndsWith("Urls", StringComparison.Ordinal))
            {
                continue;
            }

            // A hint id such as FooUrls looks up FooScore.
            var scoreKey = id.Replace("Urls", "Score");
            if (!getters.TryGetValue(scoreKey, out var scoreGetter))
            {
                continue;
            }

            // The unboxing cast needs the property value to be an int.
            var percentage = (int)scoreGetter(stats);
            if (!getters.TryGetValue(id, out var hintGetter))
            {
                continue;
            }

            var count = (int)hintGetter(stats);

            // A hint with no URLs scores 100, so with a count of 0 a stored percentage of 40 is
            // replaced by 100.
            hint.Score = count > 0 ? percentage : 100;
            hint.Urls = count;

            // A child hint id, when set and present in the statistics, adds a resource count.
            if (hint.ChildHintId.IsNotNullOrEmpty() && getters.TryGetValue(hint.ChildHintId!, out var resourceGetter))
            {
                hint.Resources = (int)resourceGetter(stats);
            }

            hintsToUse.Add(hint);
        }

        // Lowest score first, with ties ordered by title using ordinal comparison.
        return hintsToUse.OrderBy(h => h.Score).ThenBy(h => h.Title, StringComparer.Ordinal);
    }
}
