/*
 * Validates a settings update. The id must be 32 lowercase hex characters, and settings must be
 * present. Present settings are handed to ProjectSettingsInputValidator for its field and
 * cross-field checks.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;

namespace Dalrotix.Api.Core.Projects.Validators;

public sealed class UpdateProjectSettingsRequestValidator
    : AbstractValidator<UpdateProjectSettingsRequest>
{
    public UpdateProjectSettingsRequestValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
                .WithMessage("id is required.")
            .Matches("^[0-9a-f]{32}$")
                .WithMessage(
                    "id must be a 32-character lowercase hexadecimal string.");

        RuleFor(x => x.Settings)
            .NotNull()
                .WithMessage("settings is required.");

        // The guard limits a missing settings object to the single "settings is required" error.
        When(
            x => x.Settings is not null,
            () =>
                RuleFor(x => x.Settings)
                    .SetValidator(new ProjectSettingsInputValidator()));
    }
}
