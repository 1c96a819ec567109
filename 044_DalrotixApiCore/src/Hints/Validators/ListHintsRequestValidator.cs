/*
 * Checks each list-hints request field against the values that HintService.List filters, pages and
 * sorts on.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Hints.Requests;
using Dalrotix.Api.Core.Hints.Mappers;

namespace Dalrotix.Api.Core.Hints.Validators;

/// <summary>
///     Validates <see cref="ListHintsRequest" />.
/// </summary>
public sealed class ListHintsRequestValidator : AbstractValidator<ListHintsRequest>
{
    /// <summary>
    /// These match the SortHints cases; severity is its default branch.
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedSort = new HashSet<string>(StringComparer.Ordinal)
    {
        "severity",
        "affected_urls",
        "category"
    };

    /// <summary>
    /// Only an exact lowercase "desc" reverses the sorted list.
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedOrder = new HashSet<string>(StringComparer.Ordinal)
    {
        "asc",
        "desc"
    };

    public ListHintsRequestValidator()
    {
        RuleFor(x => x.AuditId)
            .NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        // Cascade stops at an empty value so only one message is reported. The pattern matches the
        // token shape HintCategoryMap.ToApi produces, which List compares exactly.
        RuleFor(x => x.Category)
            .Cascade(CascadeMode.Stop)
            .NotEmpty().WithMessage("category is required.")
            .Matches("^[a-z0-9_]+$")
            .WithMessage("category must contain only lowercase letters, digits, and underscores.");

        RuleFor(x => x.Page)
            .GreaterThanOrEqualTo(1).WithMessage("page must be 1 or greater.");

        // With page 2 and page_size 100, List skips 100 hints and takes up to 100.
        RuleFor(x => x.PageSize)
            .InclusiveBetween(1, 100).WithMessage("page_size must be between 1 and 100.");

        // A null severity passes and skips the severity filter in List; the When guard keeps null
        // out of the set lookup.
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

        // "all", or any other value reaching HintStatusFilter.Includes, applies no affected-URL
        // predicate.
        RuleFor(x => x.Status)
            .Must(status => HintStatusFilter.AllowedValues.Contains(status))
            .WithMessage("status must be one of: triggered, all, passed.");
    }
}
