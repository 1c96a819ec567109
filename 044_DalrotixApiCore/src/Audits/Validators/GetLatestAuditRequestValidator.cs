/*
 * Checks a latest-audit request: the project id is required and must be exactly 32 lowercase
 * hexadecimal characters, the same id format the other audit validators here enforce.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;

namespace Dalrotix.Api.Core.Audits.Validators;

public sealed class GetLatestAuditRequestValidator : AbstractValidator<GetLatestAuditRequest>
{
    public GetLatestAuditRequestValidator()
    {
        RuleFor(x => x.ProjectId)
            .NotEmpty().WithMessage("project_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("project_id must be a 32-character lowercase hexadecimal string.");
    }
}
