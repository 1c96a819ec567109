using Dalrotix.Api.Abstractions.V1.Hints.Requests;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Core.Hints.Mappers;
using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Hints;

/// <inheritdoc />
public sealed class HintService : IHintService
{
    private readonly AuditHintLoader _loader;

    /// <summary>
    ///     Creates a new <see cref="HintService" />.
    /// </summary>
    public HintService(AuditHintLoader loader)
    {
        _loader = loader;
    }

    /// <inheritdoc />
    public HintListResult List(ListHintsRequest request)
    {
        // List surfaces only displayed hints of type Hint (insights have their own service).
        var (audit, hints) = _loader.Load(request.AuditId, HintType.Hint);

        // Each filter runs in order against the full Hint set. A null severity skips that filter.
        // Category always filters, so a hint whose section maps to an empty token never matches a
        // validated request, since the validator requires a non-empty category.
        var candidates = hints
            .Where(h => HintStatusFilter.Includes(request.Status, h.Urls))
            .Where(h => request.Severity is null || HintSeverityMap.ToApi(h.Importance) == request.Severity)
            .Where(h => HintCategoryMap.ToApi(h.Section) == request.Category)
            .ToList();

        // Sorting runs after filtering and before paging, so the page slice follows the requested
        // order.
        var sorted = SortHints(candidates, request.Sort, request.Order);

        // Page is 1-based. For example, page 3 with page_size 20 skips 40 hints and takes the next
        // 20. A page past the end gives an empty list, and the total still counts every filtered
        // candidate.
        var page = sorted
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(h => h.ToResponse(request.AuditId))
            .ToList();

        var (isNew, compareId) = _loader.ResolvePreviousAudit(audit);
        // The total is candidates.Count, taken before paging, so clients can work out the page
        // count.
        return new HintListResult(page, candidates.Count, isNew, compareId);
    }

    /// <inheritdoc />
    public HintCategoryListResult ListCategories(ListHintCategoriesRequest request)
    {
        // Categories likewise count Hint-type hints only, matching list.
        var (_, hints) = _loader.Load(request.AuditId, HintType.Hint);
        return new HintCategoryListResult(HintCategoryProjection.ToCategories(hints));
    }

    /// <summary>
    ///     Applies stable ordering, with id as the final ascending tie-breaker so identical hints never flip
    ///     between requests. Category ordering uses the wire category derived from the section; severity
    ///     ordering uses the importance rank.
    /// </summary>
    private static List<Hint> SortHints(List<Hint> hints, string sort, string order)
    {
        // Any sort value that is not matched here falls back to importance rank. The validator
        // only admits "severity" for that path.
        IOrderedEnumerable<Hint> ordered = sort switch
        {
            "affected_urls" => hints.OrderBy(h => h.Urls).ThenBy(h => h.Id, StringComparer.Ordinal),
            "category" => hints.OrderBy(h => HintCategoryMap.ToApi(h.Section), StringComparer.Ordinal)
                .ThenBy(h => h.Id, StringComparer.Ordinal),
            _ => hints.OrderBy(h => (int)h.Importance).ThenBy(h => h.Id, StringComparer.Ordinal)
        };

        var list = ordered.ToList();
        // Reversing the whole list also reverses the id tie-breaker. Descending order stays stable
        // between requests but gives ties in descending id order.
        if (string.Equals(order, "desc", StringComparison.Ordinal))
        {
            list.Reverse();
        }

        return list;
    }
}
