/*
 * Paging and search limits for the project list: page must be 1 or more, page size from 1 to 100,
 * and search at most 200 characters.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;

namespace Dalrotix.Api.Core.Projects.Validators;

public sealed class ListProjectsRequestValidator : AbstractValidator<ListProjectsRequest>
{
    public ListProjectsRequestValidator()
    {
        RuleFor(x => x.Page).GreaterThanOrEqualTo(1)
            .WithMessage("page must be 1 or greater.");

        RuleFor(x => x.PageSize).InclusiveBetween(1, 100)
            .WithMessage("page_size must be between 1 and 100.");

        // A null search is skipped, while an empty string passes the length rule.
        RuleFor(x => x.Search).MaximumLength(200)
            .When(x => x.Search is not null)
            .WithMessage("search must be 200 characters or fewer.");
    }
}
