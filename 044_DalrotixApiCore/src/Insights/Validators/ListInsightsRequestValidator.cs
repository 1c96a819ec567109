/*
 * Rejects insights list requests whose audit id, category, paging, severity, sort, order or status
 * fall outside the values InsightService.List filters, sorts and pages by.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Insights.Requests;
using Dalrotix.Api.Core.Hints.Mappers;

namespace Dalrotix.Api.Core.Insights.Validators;

/// <summary>FluentValidation rules for <see cref="ListInsightsRequest"/>.</summary>
public sealed class ListInsightsRequestValidator : AbstractValidator<ListInsightsRequest>
{
    /// <summary>
    /// These are the three keys SortInsights switches on, and ordinal comparison rejects casing
    /// variants such as "Severity".
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedSort =
        new HashSet<string>(["severity", "affected_urls", "category"], StringComparer.Ordinal);

    /// <summary>
    /// SortInsights reverses the list only for "desc".
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedOrder =
        new HashSet<string>(["asc", "desc"], StringComparer.Ordinal);

    /// <summary>Initialises validation rules for the insights list request envelope.</summary>
    public ListInsightsRequestValidator()
    {
        RuleFor(x => x.AuditId).NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        // Cascade stop means an empty category reports only the required message, not the pattern
        // message as well.
        RuleFor(x => x.Category).Cascade(CascadeMode.Stop).NotEmpty().WithMessage("category is required.")
            .Matches("^[a-z0-9_]+$").WithMessage("category must contain only lowercase letters, digits, and underscores.");

        // Page feeds Skip((Page - 1) * PageSize); page 3 with size 20 skips 40 records.
        RuleFor(x => x.Page).GreaterThanOrEqualTo(1).WithMessage("page must be 1 or greater.");

        RuleFor(x => x.PageSize).InclusiveBetween(1, 100).WithMessage("page_size must be between 1 and 100.");

        // Severity is optional, and null means no severity filter in List, so the rule runs only
        // when a value is given.
        RuleFor(x => x.Severity)
            .Must(severity => HintSeverityMap.AllowedFilterValues.Contains(severity!))
            .WithMessage("severity must be one of: critical, high, medium, low.")
            .When(x => x.Severity is not null);

        RuleFor(x => x.Sort)
            .Must(sort => AllowedSort.Contains(sort))
            .WithMessage("sort must be one of: severity, affected_urls, category.");

        RuleFor(x => x.Order)
            .Must(order => AllowedOrder.Contains(order))
            .WithMessage("order must be one of: asc, desc.");

        // Unlike severity, status has no When guard.
        RuleFor(x => x.Status)
            .Must(status => HintStatusFilter.AllowedValues.Contains(status))
            .WithMessage("status must be one of: triggered, all, passed.");
    }
}
