using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Api.Core.Schedules.Mappers;

/// <summary>
/// Translates between the API's schedule-frequency vocabulary and the
/// audit's <see cref="RecurrentAuditInterval"/>.
/// </summary>
public static class ScheduleFrequencyMap
{
    /// <summary>
    /// None is reported as no frequency, matching how Get treats a missing schedule.
    /// </summary>
    public static string? ToApi(RecurrentAuditInterval? interval) =>
        interval is null or RecurrentAuditInterval.None
            ? null
            : interval.Value.ToString().ToLowerInvariant();

    /// <summary>
    /// Accepts any case and surrounding spaces, so " Weekly " maps to Weekly; unknown or blank
    /// input gives null.
    /// </summary>
    public static RecurrentAuditInterval? FromApi(string? frequency)
    {
        if (string.IsNullOrWhiteSpace(frequency))
        {
            return null;
        }

        return frequency.Trim().ToLowerInvariant() switch
        {
            "monthly" => RecurrentAuditInterval.Monthly,
            "fortnightly" => RecurrentAuditInterval.Fortnightly,
            "weekly" => RecurrentAuditInterval.Weekly,
            "daily" => RecurrentAuditInterval.Daily,
            "once" => RecurrentAuditInterval.Once,
            "quarterly" => RecurrentAuditInterval.Quarterly,
            _ => null,
        };
    }
}
