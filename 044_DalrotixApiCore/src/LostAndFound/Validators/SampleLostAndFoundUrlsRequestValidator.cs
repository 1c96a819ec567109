/*
 * Checks a sample request, which takes only an audit_id of 32 lowercase hex characters and an
 * optional state filter drawn from the state map's allowed values.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;
using Dalrotix.Api.Core.LostAndFound.Mappers;

namespace Dalrotix.Api.Core.LostAndFound.Validators;

/// <summary>
/// FluentValidation validator for sample requests.
/// </summary>
public sealed class SampleLostAndFoundUrlsRequestValidator : AbstractValidator<SampleLostAndFoundUrlsRequest>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SampleLostAndFoundUrlsRequestValidator"/> class.
    /// </summary>
    public SampleLostAndFoundUrlsRequestValidator()
    {
        // An identifier of 31 characters, or one with an uppercase letter such as "A", fails the
        // Matches rule.
        RuleFor(x => x.AuditId)
            .NotEmpty()
                .WithMessage("audit_id is required.")
            .Matches("^[0-9a-f]{32}$")
                .WithMessage("audit_id must be a 32-character lowercase hexadecimal string.");

        // A null state passes, leaving the filter unset.
        RuleFor(x => x.State)
            .Must(state => LostAndFoundStateMap.AllowedValues.Contains(state!))
                .WithMessage("state must be one of remained, new, missing.")
            .When(x => x.State is not null);
    }
}
