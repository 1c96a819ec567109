/*
 * Validates a paged audit-list request for one project; the page size cap here is 100, half the
 * cap on URL lists, and a status filter is optional.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Core.Audits.Mappers;

namespace Dalrotix.Api.Core.Audits.Validators;

public sealed class ListAuditsRequestValidator : AbstractValidator<ListAuditsRequest>
{
    public ListAuditsRequestValidator()
    {
        RuleFor(x => x.ProjectId)
            .NotEmpty().WithMessage("project_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("project_id must be a 32-character lowercase hexadecimal string.");

        RuleFor(x => x.Page)
            .GreaterThanOrEqualTo(1).WithMessage("page must be 1 or greater.");

        RuleFor(x => x.PageSize)
            .InclusiveBetween(1, 100).WithMessage("page_size must be between 1 and 100.");

        // Unlike the column scope check, the status is looked up exactly as given, with no
        // lowercasing; the When clause skips null, which is why the null-forgiving operator is
        // safe to use.
        RuleFor(x => x.Status)
            .Must(status => AuditStatusMap.AllowedValues.Contains(status!))
            .WithMessage("status must be a valid audit status value.")
            .When(x => x.Status is not null);
    }
}
