using System;
using System.Collections.Generic;
using Dalrotix.Configuration;

namespace Dalrotix.Core.Configuration.Validation
{
    /// <summary>
    /// Checks the rate-limit recovery values of a settings save against the ranges Settings clamps
    /// them to on load. An unset value is accepted (SetupDefaults fills it); a set value outside its
    /// range, or an exhaustion action that is no enum member, is an error.
    /// </summary>
    public static class RateLimitRecoverySettingsValidator
    {
        public static IReadOnlyList<SettingsFieldError> Validate(Settings settings)
        {
            var errors = new List<SettingsFieldError>();

            CheckRange(errors, nameof(Settings.MaxConsecutiveRateLimitRounds), settings.MaxConsecutiveRateLimitRounds,
                Settings.MinConsecutiveRateLimitRounds, Settings.MaxConsecutiveRateLimitRoundsLimit);
            CheckRange(errors, nameof(Settings.RateLimitInitialCooldownSeconds), settings.RateLimitInitialCooldownSeconds,
                Settings.MinRateLimitInitialCooldownSeconds, Settings.MaxRateLimitInitialCooldownSeconds);
            CheckRange(errors, nameof(Settings.RateLimitMaxRecoverySeconds), settings.RateLimitMaxRecoverySeconds,
                Settings.MinRateLimitMaxRecoverySeconds, Settings.MaxRateLimitMaxRecoverySeconds);
            CheckRange(errors, nameof(Settings.MaxRateLimitAttemptsPerUrl), settings.MaxRateLimitAttemptsPerUrl,
                Settings.MinRateLimitAttemptsPerUrl, Settings.MaxRateLimitAttemptsPerUrlLimit);

            if (settings.RateLimitExhaustionAction is { } action && !Enum.IsDefined(action))
            {
                errors.Add(new SettingsFieldError(nameof(Settings.RateLimitExhaustionAction),
                    $"{nameof(Settings.RateLimitExhaustionAction)} {(int)action} is not a known action."));
            }

            return errors;
        }

        private static void CheckRange(List<SettingsFieldError> errors, string field, int? value, int min, int max)
        {
            if (value is { } set && (set < min || set > max))
            {
                errors.Add(new SettingsFieldError(field, $"{field} must be between {min} and {max} (was {set})."));
            }
        }
    }
}
