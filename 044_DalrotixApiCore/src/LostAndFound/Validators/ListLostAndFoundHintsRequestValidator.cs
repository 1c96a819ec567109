/*
 * Checks a hint list request before it is served: audit_id must be 32 lowercase hex characters,
 * page at least 1 and page_size 1 to 100, while type, sort and order are optional but, when sent,
 * must each be one of a fixed set of exact, case-sensitive values.
 */
using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;
using Dalrotix.Api.Core.LostAndFound.Mappers;
using FluentValidation;

namespace Dalrotix.Api.Core.LostAndFound.Validators;

/// <summary>
/// FluentValidation validator for hint list requests.
/// </summary>
public sealed class ListLostAndFoundHintsRequestValidator : AbstractValidator<ListLostAndFoundHintsRequest>
{
    /// <summary>
    /// Ordinal comparison makes sort names case-sensitive, so "Total_Change" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedSorts = new(StringComparer.Ordinal)
    {
        "total_change",
        "net_change",
        "hint_code",
    };

    private static readonly HashSet<string> AllowedOrders = new(StringComparer.Ordinal)
    {
        "asc",
        "desc",
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="ListLostAndFoundHintsRequestValidator"/> class.
    /// </summary>
    public ListLostAndFoundHintsRequestValidator()
    {
        RuleFor(x => x.AuditId)
            .NotEmpty()
                .WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$")
                .WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        RuleFor(x => x.Page)
            .GreaterThanOrEqualTo(1)
                .WithMessage("page must be 1 or greater.");

        RuleFor(x => x.PageSize)
            .InclusiveBetween(1, 100)
                .WithMessage("page_size must be between 1 and 100.");

        // Reuses the type map's set so accepted filters match the values the mapper emits; the
        // When clause skips null, which the null-forgiving operator relies on.
        RuleFor(x => x.Type)
            .Must(type => LostAndFoundTypeMap.AllowedValues.Contains(type!))
                .WithMessage("type must be 'hint' or 'insight'.")
            .When(x => x.Type is not null);

        RuleFor(x => x.Sort)
            .Must(sort => AllowedSorts.Contains(sort!))
                .WithMessage("sort must be one of total_change, net_change, hint_code.")
            .When(x => x.Sort is not null);

        // Ordinal, so "DESC" fails, while omitting order passes.
        RuleFor(x => x.Order)
            .Must(order => AllowedOrders.Contains(order!))
                .WithMessage("order must be 'asc' or 'desc'.")
            .When(x => x.Order is not null);
    }
}
