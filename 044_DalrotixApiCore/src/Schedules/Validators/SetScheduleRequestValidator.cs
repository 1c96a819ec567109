/*
 * Frequency must be present and map through ScheduleFrequencyMap.FromApi, which trims and ignores
 * case, and next_run_at must be non-empty.
 */
using FluentValidation;
using Dalrotix.Api.Abstractions.V1.Schedules.Requests;
using Dalrotix.Api.Core.Schedules.Mappers;

namespace Dalrotix.Api.Core.Schedules.Validators;

public sealed partial class SetScheduleRequestValidator : AbstractValidator<SetScheduleRequest>
{
    public SetScheduleRequestValidator()
    {
        RuleFor(x => x.Frequency)
            .NotEmpty().WithMessage("frequency is required.")
            .Must(BeAValidFrequency).WithMessage("frequency must be one of: monthly, fortnightly, weekly, daily, once, quarterly.");

        RuleFor(x => x.NextRunAt)
            .NotEmpty().WithMessage("next_run_at is required.");
    }

    /// <summary>
    /// Reuses the mapper so the accepted words stay in step with what Set stores.
    /// </summary>
    private static bool BeAValidFrequency(string? frequency) => ScheduleFrequencyMap.FromApi(frequency) is not null;
}
