/*
 * Checks the format of a start-audit request's project id and, when settings overrides are sent,
 * their crawler type and URL limit.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;

namespace Dalrotix.Api.Core.Audits.Validators;

/// <summary>
/// Minimal structural validation for StartAuditRequest.
/// </summary>
public sealed class StartAuditRequestValidator : AbstractValidator<StartAuditRequest>
{
    public StartAuditRequestValidator()
    {
        // The pattern requires exactly 32 lowercase hex characters, so an uppercase or hyphenated
        // id is rejected.
        RuleFor(x => x.ProjectId)
            .NotEmpty().WithMessage("project_id is required.")
            .Matches("^[0-9a-f]{32}$").WithMessage("project_id must be a 32-character lowercase hexadecimal string.");

        // Validate settings_overrides fields when provided.
        When(x => x.SettingsOverrides is not null, () =>
        {
            // A null crawler type passes, while any other value must be exactly 'chrome' or
            // 'html'.
            RuleFor(x => x.SettingsOverrides!.CrawlerType)
                .Must(v => v == "chrome" || v == "html")
                .WithMessage("crawler_type must be 'chrome' or 'html'.")
                .When(x => x.SettingsOverrides!.CrawlerType is not null);

            RuleFor(x => x.SettingsOverrides!.CrawlSettings.MaxUrls)
                .GreaterThanOrEqualTo(1)
                .WithMessage("max_urls must be 1 or greater.");
        });
    }
}
