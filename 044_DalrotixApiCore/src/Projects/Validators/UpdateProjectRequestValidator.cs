/*
 * Validates a project update request. The id is always required and must be 32 lowercase hex
 * characters, while name and url are checked only when the request supplies them.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;

namespace Dalrotix.Api.Core.Projects.Validators;

public sealed class UpdateProjectRequestValidator
    : AbstractValidator<UpdateProjectRequest>
{
    public UpdateProjectRequestValidator()
    {
        // Uppercase letters, separators or any length other than 32 fail the pattern.
        RuleFor(x => x.Id)
            .NotEmpty()
                .WithMessage("id is required.")
            .Matches("^[0-9a-f]{32}$")
                .WithMessage(
                    "id must be a 32-character lowercase hexadecimal string.");

        // A supplied name that is empty or only whitespace fails NotEmpty instead of being
        // skipped.
        When(
            x => x.Name is not null,
            () =>
                RuleFor(x => x.Name)
                    .NotEmpty()
                        .WithMessage("name must not be empty when provided.")
                    .MaximumLength(200)
                        .WithMessage(
                            "name must be 200 characters or fewer."));

        // The url check resolves hostnames through DNS, so a host that cannot be resolved is
        // rejected.
        When(
            x => x.Url is not null,
            () =>
                RuleFor(x => x.Url!)
                    .Must(SsrfUrlValidator.IsAllowed)
                    .WithMessage(
                        "url must be a valid http or https URL that does not resolve to a "
                        + "private, reserved, or blocked address."));
    }
}
