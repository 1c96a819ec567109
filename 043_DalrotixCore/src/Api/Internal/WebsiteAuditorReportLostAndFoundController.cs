/*
 * Serves internal read-only endpoints that compare a website audit crawl with its previous crawl,
 * using a lost-and-found database file kept beside the crawl's own database. Each public action
 * reads a request model, loads the crawl and prepares its database session, then checks two
 * things. If the crawl has no previous hint statistics, or the lost-and-found file is absent, it
 * returns an empty result with success false. The two aggregate actions share a helper that joins
 * per-hint counts with hint metadata from HintsClient, while the URL actions page through per-URL
 * states. Any exception is logged with the crawl id and returned as a problem response.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Hints;
using Dalrotix.Core.LostAndFound;
using Dalrotix.Core.LostAndFound.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.Api.Internal;

public sealed class WebsiteAuditorReportLostAndFoundController : BaseController
{
    public WebsiteAuditorReportLostAndFoundController()
    {
        // Rebinds the inherited logger so that entries carry this controller's type as context.
        this.Logger = this.Logger.ForContext(this.GetType());
    }

    [HttpGet]
    public IActionResult GetLostAndFoundInsightsAggregates()
    {
        // Only insights are narrowed by the request's Section; the hint endpoint below passes no
        // section, so the helper's default of null applies.
        var request = this.GetModel<LostAndFoundRequest>();
        return GetLostAndFoundAggregates(request.WebsiteAuditCrawlId, HintType.Insight, request.Section);
    }

    [HttpGet]
    public IActionResult GetLostAndFoundHintAggregates()
    {
        var request = this.GetModel<WebsiteAuditCrawlRequest>();
        return GetLostAndFoundAggregates(request.WebsiteAuditCrawlId, HintType.Hint);
    }

    /// <summary>
    /// Builds one row per hint that has aggregate counts and is among the fetched hints of the
    /// given type, then sorts the rows by total change, largest first.
    /// </summary>
    private IActionResult GetLostAndFoundAggregates(long websiteAuditCrawlId, HintType type, string? section = null)
    {
        try
        {
            // This call comes before any use of ProcessDatabaseSession further down.
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);
            if (crawl == null)
            {
                return NotFound("Website audit crawl not found");
            }

            // Without previous statistics nothing can be compared, so callers get a 200 with an
            // empty list and success false rather than an error status.
            if (crawl.PreviousHintStatistics == null)
            {
                return Ok(new { data = Array.Empty<object>(), success = false });
            }

            // Get Lost and Found Database Path
            var databasePath = GetLostAndFoundDatabasePath(crawl);
            if (!System.IO.File.Exists(databasePath))
            {
                return Ok(new { data = Array.Empty<object>(), success = false });
            }

            // Query the database for aggregated counts
            var query = new GetLostAndFoundHintAggregatesQuery(crawl.Id, databasePath);
            // The query carries the lost-and-found path and is run through the crawl's session.
            var aggregates = ProcessDatabaseSession.QueryWithAttach(query);

            var client = new HintsClient(crawl);
            // The static cache load runs after the client is built and before FetchByType reads
            // hints from it.
            HintsClient.LoadCache(crawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);
            var hints = client.FetchByType(type);
            Dictionary<string, string>? insightsIds = null;
            if (type == HintType.Insight)
            {
                // The map's keys are insight hint ids and its values are display titles; only
                // hints whose id is a key are kept, so the section decides which insights appear.
                insightsIds = LostAndFoundHelper.LostAndFoundInsights(section);
                hints = hints.Where(h => insightsIds.ContainsKey(h.Id)).ToList();
            }

            // Aggregate rows whose hint id is not in this set are dropped, so the lookup in the
            // projection always finds a hint for each remaining row.
            var hintIds = hints.Select(h => h.Id).ToHashSet(StringComparer.Ordinal);

            // Join with hints and convert to comprehensive table format
            var tableData = aggregates
                .Where(agg => hintIds.Contains(agg.HintId))
                .Select(agg =>
                {
                    // Takes the first hint with an ordinal-equal id, scanning the list once for
                    // each aggregate row.
                    var hint = hints.FirstOrDefault(h => string.Equals(h.Id, agg.HintId, StringComparison.Ordinal))
                        ?? throw new Exception("Missing Lost And Found Hint Aggregate: " + agg.HintId);
                    
                    // Insight titles come from the section map, falling back to "Unknown Insight";
                    // other hints use their own Title or "Unknown Hint".
                    var title = type == HintType.Insight
                        ? insightsIds?.GetValueOrDefault(hint!.Id, "Unknown Insight") ?? "Unknown Insight"
                        : hint.Title ?? "Unknown Hint";
                    
                    // Calculate totals
                    var totalChange = agg.AddedCount + agg.NewCount + agg.RemovedCount + agg.MissingCount;
                    // RemainedCount is left out of both totals; with added 3, new 2, removed 1 and
                    // missing 4, totalChange is 10 and netChange is 5 minus 5, which is 0.
                    var netChange = (agg.AddedCount + agg.NewCount) - (agg.RemovedCount + agg.MissingCount);
                    var urls = hint.Urls;
                    var previousUrls = hint.PreviousUrls;
                    // Positive when the hint matches more URLs now, e.g. 120 now against 100
                    // before gives 20, and negative when it matches fewer.
                    var urlsChange = urls - previousUrls;
                    
                    // @new escapes the keyword so the property is named new; TotalChange also
                    // serves as the sort key after this projection.
                    return new
                    {
                        hintId = agg.HintId,
                        hintIndex = agg.HintIndex,
                        title,
                        importance= hint?.Importance ?? HintImportance.None,
                        warningType = hint?.WarningType ?? HintWarningType.None,
                        section = hint?.Section ?? "Other",
                        remained = agg.RemainedCount,
                        added = agg.AddedCount,
                        @new = agg.NewCount,
                        removed = agg.RemovedCount,
                        missing = agg.MissingCount,
                        TotalChange = totalChange,
                        netChange = netChange,
                        urls = urls,
                        previousUrls = previousUrls,
                        urlsChange = urlsChange,
                        coverage = hint.Coverage,
                        priority = GetHintPriority(hint.Importance, hint.WarningType),
                        type = GetHintType(hint.WarningType),
                        knowledgeBaseUrl = hint.KnowledgeBaseUrl,
                    };
                })
                .OrderByDescending(h => h.TotalChange)
                .ToList();

            // Success is true even when no aggregate row survives the filters and the list is
            // empty.
            return Ok(new { data = tableData, success = true });
        }
        catch (Exception ex)
        {
            // Both the insight and the hint endpoints log under this same message.
            this.Logger.Error(ex, "Error getting Lost and Found hint aggregates for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", websiteAuditCrawlId);
            return Problem("Error retrieving Lost and Found hint aggregates");
        }
    }

    [HttpGet]
    public IActionResult GetLostAndFoundUrls()
    {
        // Declared outside the try so the catch can log the crawl id; it stays null if GetModel
        // throws, and null is then logged.
        LostAndFoundUrlsRequest? request = null;
        try
        {
            request = this.GetModel<LostAndFoundUrlsRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            if (crawl == null)
            {
                return NotFound("Website audit crawl not found");
            }

            if (crawl.PreviousHintStatistics == null)
            {
                return Ok(new { data = Array.Empty<object>(), total = 0, success = false });
            }

            // Get Lost and Found Database Path
            var databasePath = GetLostAndFoundDatabasePath(crawl);
            // The main database path is passed to the URL query; the missing-URLs query below does
            // not receive it.
            var mainDatabasePath = crawl.DatabasePath;
            if (!System.IO.File.Exists(databasePath))
            {
                return Ok(new { data = Array.Empty<object>(), total = 0, success = false });
            }

            // The limit defaults to 250 and is capped there, so 1000 becomes 250 and 50 stays 50;
            // zero or negative values are passed on unchanged.
            var limit = request.Limit ?? 250;
            if (limit > 250)
            {
                limit = 250;
            }

            // The offset defaults to 0 when absent.
            var offset = request.Offset ?? 0;

            var query = new GetLostAndFoundUrlsQuery(
                crawl.Id, 
                databasePath, 
                mainDatabasePath,
                request.StateFilter, 
                request.HintIndexFilter, 
                limit, 
                offset);

            var urls = ProcessDatabaseSession.QueryWithAttach(query);

            var tableData = urls.Select(url => new
            {
                urlHash = url.UriHash,
                url = url.Url,
                state = url.LostAndFoundState.ToString(),
                stateValue = (int)url.LostAndFoundState
            }).ToList();

            // The success response has no total field, although the empty responses above include
            // total 0.
            return Ok(new { data = tableData, success = true });
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Error getting Lost and Found URLs for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", request?.WebsiteAuditCrawlId);
            return Problem("Error retrieving Lost and Found URLs");
        }
    }

    [HttpGet]
    public IActionResult GetLostAndFoundMissingUrls()
    {
        LostAndFoundMissingUrlsRequest? request = null;
        try
        {
            request = this.GetModel<LostAndFoundMissingUrlsRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            if (crawl == null)
            {
                return NotFound("Website audit crawl not found");
            }

            if (crawl.PreviousHintStatistics == null)
            {
                return Ok(new { data = Array.Empty<object>(), total = 0, success = false });
            }

            // Get Lost and Found Database Path
            var databasePath = GetLostAndFoundDatabasePath(crawl);
            if (!System.IO.File.Exists(databasePath))
            {
                return Ok(new { data = Array.Empty<object>(), total = 0, success = false });
            }

            // Same limits as the URL list: limit defaults to and is capped at 250, offset defaults to 0.
            var limit = request.Limit ?? 250;
            if (limit > 250)
            {
                limit = 250;
            }

            var offset = request.Offset ?? 0;

            var query = new GetLostAndFoundMissingUrlsQuery(
                crawl.Id, 
                databasePath,
                request.HintIndexFilter, 
                limit, 
                offset);

            var urls = ProcessDatabaseSession.QueryWithAttach(query);

            // Each nullable enum yields null for both its name and its numeric value when absent,
            // rather than a default member.
            var tableData = urls.Select(url => new
            {
                urlHash = url.UriHash,
                url = url.Url,
                state = url.LostAndFoundState.ToString(),
                stateValue = (int)url.LostAndFoundState,
                crawlStatus = url.CrawlStatus?.ToString(),
                crawlStatusValue = url.CrawlStatus.HasValue ? (int?)url.CrawlStatus.Value : null,
                httpStatus = url.HttpStatus,
                indexableStatus = url.IndexableStatus?.ToString(),
                indexableStatusValue = url.IndexableStatus.HasValue ? (int?)url.IndexableStatus.Value : null,
                crawlSource = url.CrawlSource?.ToString(),
                crawlSourceValue = url.CrawlSource.HasValue ? (int?)url.CrawlSource.Value : null,
                urlSource = url.UrlSource?.ToString(),
                urlSourceValue = url.UrlSource.HasValue ? (int?)url.UrlSource.Value : null,
                internalFollowedInlinkUrlPercentile = url.InternalFollowedInlinkUrlPercentile
            }).ToList();

            // Total counts only the rows on this page, so it is never more than the applied limit
            // of at most 250.
            return Ok(new { data = tableData, total = tableData.Count, success = true });
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Error getting Lost and Found Missing URLs for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", request?.WebsiteAuditCrawlId);
            return Problem("Error retrieving Lost and Found Missing URLs");
        }
    }

    [HttpGet]
    public IActionResult GetLostAndFoundUrlCounts()
    {
        WebsiteAuditCrawlRequest? request = null;
        try
        {
            request = this.GetModel<WebsiteAuditCrawlRequest>();
            var crawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            if (crawl == null)
            {
                return NotFound("Website audit crawl not found");
            }

            if (crawl.PreviousHintStatistics == null)
            {
                return Ok(new { remained = 0, added = 0, missing = 0, success = false });
            }

            // Get Lost and Found Database Path
            var databasePath = GetLostAndFoundDatabasePath(crawl);
            if (!System.IO.File.Exists(databasePath))
            {
                return Ok(new { remained = 0, added = 0, missing = 0, success = false });
            }

            var query = new GetLostAndFoundUrlCountsQuery(crawl.Id, databasePath);
            // This query is executed directly instead of through
            // ProcessDatabaseSession.QueryWithAttach.
            var counts = query.Execute();

            // The added field comes from NewCount, not an added count; with 5 remained, 3 new and
            // 2 missing, total is 10.
            return Ok(new { remained = counts.RemainedCount, added = counts.NewCount, missing = counts.MissingCount, total = counts.RemainedCount + counts.NewCount + counts.MissingCount, success = true });
        }
        catch (Exception ex)
        {
            this.Logger.Error(ex, "Error getting Lost and Found URL counts for WebsiteAuditCrawlId {WebsiteAuditCrawlId}", request?.WebsiteAuditCrawlId);
            return Problem("Error retrieving Lost and Found URL counts");
        }
    }

    private static string GetLostAndFoundDatabasePath(WebsiteAuditor.WebsiteAuditCrawl crawl)
    {
        // When the main path has no directory part, Path.Combine with an empty string yields just
        // the file name, which is a relative path.
        return Path.Combine(Path.GetDirectoryName(crawl.DatabasePath) ?? string.Empty, "lost-and-found.db");
    }

    private static string GetHintPriority(HintImportance importance, HintWarningType warningType)
    {
        // Insight warnings always get "Investigate" whatever their importance; all others get the
        // importance enum's name.
        if (warningType == HintWarningType.Insight)
        {
            return "Investigate";
        }
        else
        {
            return importance.ToString();
        }
    }

    private static string GetHintType(HintWarningType warningType)
    {
        // The warning type's enum name is passed through the SplitCamelCase extension.
        return warningType.ToString().SplitCamelCase();
    }
}

/// <summary>
/// Every filter and paging field is nullable, so an absent value falls through to the defaults
/// applied in GetLostAndFoundUrls.
/// </summary>
public sealed class LostAndFoundUrlsRequest : WebsiteAuditCrawlRequest
{
    public LostAndFoundState? StateFilter { get; set; }

    public int? HintIndexFilter { get; set; }

    public int? Limit { get; set; }

    public int? Offset { get; set; }
}

/// <summary>
/// Unlike the URL list request, this one has no state filter; only the hint index and paging can be
/// set.
/// </summary>
public sealed class LostAndFoundMissingUrlsRequest : WebsiteAuditCrawlRequest
{
    public int? HintIndexFilter { get; set; }

    public int? Limit { get; set; }

    public int? Offset { get; set; }
}
