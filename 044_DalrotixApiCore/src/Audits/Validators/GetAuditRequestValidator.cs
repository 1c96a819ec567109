/*
 * Rejects a get-audit request unless its id is present and is exactly 32 lowercase hexadecimal
 * characters.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;

namespace Dalrotix.Api.Core.Audits.Validators;

public sealed class GetAuditRequestValidator : AbstractValidator<GetAuditRequest>
{
    public GetAuditRequestValidator()
    {
        // An id with uppercase letters or only 31 characters fails the pattern.
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("id must be a 32-character lowercase hexadecimal string.");
    }
}
