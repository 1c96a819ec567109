/*
 * Requires a project id that is exactly 32 lowercase hex characters.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;

namespace Dalrotix.Api.Core.Projects.Validators;

public sealed class GetProjectRequestValidator : AbstractValidator<GetProjectRequest>
{
    public GetProjectRequestValidator()
    {
        // For example, a 36-character hyphenated GUID, or any uppercase hex digit, fails the
        // pattern.
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("id is required.")
            .Matches("^[0-9a-f]{32}$")
            .WithMessage("id must be a 32-character lowercase hexadecimal string.");
    }
}
