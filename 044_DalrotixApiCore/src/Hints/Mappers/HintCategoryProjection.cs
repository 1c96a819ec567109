using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Projects loaded hints into category group summaries.
/// </summary>
public static class HintCategoryProjection
{
    /// <summary>
    ///     Groups hints by API category token, count, and first display section.
    /// </summary>
    public static IReadOnlyList<HintCategoryResponse> ToCategories(IReadOnlyList<Hint> hints)
    {
        // The keys are already lower-case tokens, so case-insensitive grouping only merges
        // sections that normalise to the same token. Hints with no section form one group whose
        // key is the empty string.
        var categories = hints.GroupBy(h => HintCategoryMap.ToApi(h.Section), StringComparer.OrdinalIgnoreCase)
            .Select(group => new HintCategoryResponse(
                group.Key,
                group.First().Section ?? string.Empty,
                group.Count()))
            .OrderBy(category => category.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return categories;
    }
}
