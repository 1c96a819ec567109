using Dalrotix.Api.Abstractions.V1.Insights.Requests;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.Hints.Mappers;
using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Insights;

/// <summary>
/// Readonly facade over the shared audit hint loader, exposing insight-specific filters and ordering.
/// </summary>
public sealed class InsightService : IInsightService
{
    private readonly AuditHintLoader _loader;

    /// <summary>Initialises a new <see cref="InsightService"/> that loads hints through the shared audit loader.</summary>
    /// <param name="loader">Shared loader responsible for reading hints and resolving previous-audit metadata.</param>
    public InsightService(AuditHintLoader loader)
    {
        _loader = loader;
    }

    /// <summary>Filters and orders persisted audit insights, returning the requested page together with total and comparison metadata.</summary>
    /// <param name="request">Validated list request carrying the target audit and optional category, severity, status, sort, order, and pagination parameters.</param>
    public HintListResult List(ListInsightsRequest request)
    {
        // Loads every insight hint for the audit; filtering, sorting and paging below all run in
        // memory.
        var (crawl, hints) = _loader.Load(request.AuditId, HintType.Insight);
        // A null severity means no severity filter. Category is always compared, so only one
        // category is returned per call.
        var filtered = hints
            .Where(h => HintStatusFilter.Includes(request.Status, h.Urls))
            .Where(h => request.Severity is null || HintSeverityMap.ToApi(h.Importance) == request.Severity)
            .Where(h => HintCategoryMap.ToApi(h.Section) == request.Category)
            .ToList();

        // Sorting runs after filtering and before paging, so each page is a slice of one fixed
        // ordering.
        var ordered = SortInsights(filtered, request.Sort, request.Order);
        // Page is 1-based. For example, Page 3 with PageSize 20 skips 40 and takes the next 20.
        var page = ordered
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(h => HintMapper.ToResponse(h, request.AuditId))
            .ToList();

        var (comparisonAvailable, comparedToAuditId) = _loader.ResolvePreviousAudit(crawl);
        // The total is the filtered count before paging, not the size of the returned page.
        return new HintListResult(page, filtered.Count, comparisonAvailable, comparedToAuditId);
    }

    /// <summary>Aggregates insight categories with total and affected-URL counts across the full audit.</summary>
    /// <param name="request">Validated categories request identifying the target audit.</param>
    public HintCategoryListResult ListCategories(ListInsightCategoriesRequest request)
    {
        // Categories are built from every insight hint, with no status, severity or category
        // filter applied.
        var (_, hints) = _loader.Load(request.AuditId, HintType.Insight);
        return new HintCategoryListResult(HintCategoryProjection.ToCategories(hints));
    }

    /// <summary>Orders insights by the requested sort/order pair. Ties resolve by insight id so
    /// pagination remains stable regardless of which page is being rendered.</summary>
    /// <param name="insights">Insights eligible for the response after status and filter predicates are applied.</param>
    /// <param name="sort">Sort key validated by the request envelope as severity, affected_urls, or category.</param>
    /// <param name="order">Direction validated by the request envelope as asc or desc.</param>
    private static List<Hint> SortInsights(List<Hint> insights, string sort, string order)
    {
        // The default branch covers "severity" and any other value. The sort strings must match
        // the validator's allowed set exactly, because comparison is ordinal.
        var ordered = sort switch
        {
            "affected_urls" => insights.OrderBy(h => h.Urls).ThenBy(h => h.Id, StringComparer.Ordinal),
            "category"      => insights.OrderBy(h => HintCategoryMap.ToApi(h.Section), StringComparer.Ordinal).ThenBy(h => h.Id, StringComparer.Ordinal),
            _               => insights.OrderBy(h => (int)h.Importance).ThenBy(h => h.Id, StringComparer.Ordinal),
        };

        var list = ordered.ToList();
        if (string.Equals(order, "desc", StringComparison.Ordinal))
        {
            // Reversing the whole list also reverses the id tie-break, so descending ties come out
            // by id descending. The order is still deterministic.
            list.Reverse();
        }

        return list;
    }
}
