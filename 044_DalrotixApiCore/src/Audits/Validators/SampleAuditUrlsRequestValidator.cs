/*
 * Validates a URL-sample request with the same audit id and filter id rules as the URL-list
 * request, but checks no page or page size.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;

namespace Dalrotix.Api.Core.Audits.Validators;

public sealed class SampleAuditUrlsRequestValidator : AbstractValidator<SampleAuditUrlsRequest>
{
    public SampleAuditUrlsRequestValidator()
    {
        RuleFor(x => x.AuditId)
            .NotEmpty().WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        // A hyphenated filter id such as "top-pages" fails the pattern.
        RuleFor(x => x.UrlFilterId)
            .NotEmpty().WithMessage("url_filter_id is required.")
            .Matches("^[a-z0-9_]+$").WithMessage("url_filter_id must contain only lowercase letters, digits, and underscores.");
    }
}
