/*
 * Validates a paged URL-list request: the audit id is 32 lowercase hex characters, the filter id
 * uses lowercase letters, digits and underscores, the page starts at 1, and the page size runs
 * from 1 to 200.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;

namespace Dalrotix.Api.Core.Audits.Validators;

public sealed class ListAuditUrlsRequestValidator : AbstractValidator<ListAuditUrlsRequest>
{
    public ListAuditUrlsRequestValidator()
    {
        RuleFor(x => x.AuditId)
            .NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        RuleFor(x => x.UrlFilterId)
            .NotEmpty().WithMessage("url_filter_id is required.")
            .Matches("^[a-z0-9_]+$").WithMessage("url_filter_id must contain only lowercase letters, digits, and underscores.");

        RuleFor(x => x.Page)
            .GreaterThanOrEqualTo(1).WithMessage("page must be 1 or greater.");

        // Both bounds are inclusive, so 200 passes while 0 and 201 fail.
        RuleFor(x => x.PageSize)
            .InclusiveBetween(1, 200).WithMessage("page_size must be between 1 and 200.");
    }
}
