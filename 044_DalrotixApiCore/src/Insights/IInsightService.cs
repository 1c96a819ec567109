using Dalrotix.Api.Abstractions.V1.Insights.Requests;
using Dalrotix.Api.Core.Hints;

namespace Dalrotix.Api.Core.Insights;

/// <summary>
/// Insights of a finished audit, filtered and paged, and their categories.
/// </summary>
public interface IInsightService
{
    HintListResult List(ListInsightsRequest request);

    HintCategoryListResult ListCategories(ListInsightCategoriesRequest request);
}
