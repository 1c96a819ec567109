using FluentValidation;
using Dalrotix.Api.Abstractions.V1.History.Requests;

namespace Dalrotix.Api.Core.History.Validators;

/// <summary>
/// FluentValidation rules for the list request: the project id, the paging bounds, the sort
/// and order whitelists and the start date range.
/// </summary>
public sealed class ListHistoryRequestValidator : AbstractValidator<ListHistoryRequest>
{
    public ListHistoryRequestValidator()
    {
        RuleFor(x => x.ProjectId)
            .NotEmpty().WithMessage("project_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("project_id must be a 32-character lowercase hexadecimal string.");

        // Lower bound keeps the skip count non-negative.
        RuleFor(x => x.Page).GreaterThanOrEqualTo(1).WithMessage("page must be 1 or greater.");
        // The upper bound limits how many crawl uuid lookups one page can trigger.
        RuleFor(x => x.PageSize).InclusiveBetween(1, 100).WithMessage("page_size must be between 1 and 100.");

        // Only start_date sorts the endpoint; anything else is rejected.
        When(x => x.Sort is not null, () =>
        {
            RuleFor(x => x.Sort)
                .Must(sort => string.Equals(sort, "start_date", StringComparison.Ordinal))
                .WithMessage("sort must be start_date.");
        });

        // Comparison is case-sensitive, matching the service, which treats anything but "asc" as
        // descending.
        When(x => x.Order is not null, () => RuleFor(x => x.Order!)
            .Must(order => string.Equals(order, "asc", StringComparison.Ordinal) ||
                           string.Equals(order, "desc", StringComparison.Ordinal))
            .WithMessage("order must be asc or desc."));

        // Only checked when both bounds are given; equal dates are accepted, and either bound
        // alone is open-ended.
        RuleFor(x => x)
            .Must(x => x.StartDateFrom!.Value <= x.StartDateTo!.Value)
            .When(x => x.StartDateFrom is not null && x.StartDateTo is not null)
            .WithMessage("start_date_from must be on or before start_date_to.");
    }
}
