/*
 * Checks a URL list request: audit_id must be 32 lowercase hex characters, page at least 1,
 * page_size 1 to 200, and an optional state must be remained, new or missing.
 */
using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;
using Dalrotix.Api.Core.LostAndFound.Mappers;
using FluentValidation;

namespace Dalrotix.Api.Core.LostAndFound.Validators;

/// <summary>
/// FluentValidation validator for URL list requests.
/// </summary>
public sealed class ListLostAndFoundUrlsRequestValidator : AbstractValidator<ListLostAndFoundUrlsRequest>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ListLostAndFoundUrlsRequestValidator"/> class.
    /// </summary>
    public ListLostAndFoundUrlsRequestValidator()
    {
        RuleFor(x => x.AuditId)
            .NotEmpty()
                .WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$")
                .WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        RuleFor(x => x.Page)
            .GreaterThanOrEqualTo(1)
                .WithMessage("page must be 1 or greater.");

        // Allows up to 200 rows per page, double the hint list limit of 100.
        RuleFor(x => x.PageSize)
            .InclusiveBetween(1, 200)
                .WithMessage("page_size must be between 1 and 200.");

        // Uses the state map's set, so "missing" is accepted here and FromApi turns it into
        // NotFound; case is significant.
        RuleFor(x => x.State)
            .Must(state => LostAndFoundStateMap.AllowedValues.Contains(state!))
                .WithMessage("state must be one of remained, new, missing.")
            .When(x => x.State is not null);
    }
}
