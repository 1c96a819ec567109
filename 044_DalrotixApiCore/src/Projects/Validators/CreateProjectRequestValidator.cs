/*
 * FluentValidation rules for project creation: a name of 1 to 200 characters, a URL that must be
 * non-empty and pass SsrfUrlValidator.IsAllowed, and nested settings that are checked only when
 * they are sent.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;

namespace Dalrotix.Api.Core.Projects.Validators;

public sealed class CreateProjectRequestValidator : AbstractValidator<CreateProjectRequest>
{
    public CreateProjectRequestValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("name is required.")
            .MaximumLength(200).WithMessage("name must be 200 characters or fewer.");

        RuleFor(x => x.Url)
            .NotEmpty().WithMessage("url is required.")
            .Must(SsrfUrlValidator.IsAllowed)
            .WithMessage("url must be a valid http or https URL that does not resolve to a private, reserved, or blocked address.");

        // The When guard makes the nested validator run only for non-null Settings, which is why
        // the null-forgiving operator is used inside it.
        When(x => x.Settings is not null, () =>
        {
            RuleFor(x => x.Settings!).SetValidator(new ProjectSettingsInputValidator());
        });
    }
}
