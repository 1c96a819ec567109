using Dalrotix.Api.Abstractions.V1.Hints.Requests;

namespace Dalrotix.Api.Core.Hints;

/// <summary>
/// Hints of a finished audit, filtered and paged, and their categories.
/// </summary>
public interface IHintService
{
    HintListResult List(ListHintsRequest request);

    HintCategoryListResult ListCategories(ListHintCategoriesRequest request);
}
