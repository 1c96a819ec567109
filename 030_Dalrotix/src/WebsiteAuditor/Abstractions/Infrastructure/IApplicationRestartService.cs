using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

/// <summary>
/// Restart checks, run only after a minimum uptime and when no audits are active.
/// </summary>
public interface IApplicationRestartService
{
    /// <summary>
    /// A null start time leaves the choice of start time to the implementation.
    /// </summary>
    Task RestartIfRequiredAsync(DateTime? applicationStartTime, int runningAuditsCount);

    /// <summary>
    /// Logs a warning if the restart is significantly overdue based on the configured threshold.
    /// This helps diagnose issues where auto-restart may not be functioning for the user.
    /// </summary>
    /// <param name="applicationStartTime">The time the application was started.</param>
    void LogIfOverdue(DateTime? applicationStartTime);

    /// <summary>
    /// Both times are expected in UTC.
    /// </summary>
    bool HasBeenRunningSufficientTime(DateTime applicationStartTime, DateTime currentUtcTime, int minimumDays);

    /// <summary>
    /// Checks if the given time is a weekday (Monday-Friday).
    /// </summary>
    /// <param name="utcTime">Time in UTC.</param>
    /// <returns>True if the time is Monday-Friday (weekday).</returns>
    bool IsWeekday(DateTime utcTime);

    /// <summary>
    /// Checks if the given UTC time is within the GB working week (Monday-Friday, GbWorkingWeekStart-GbWorkingWeekEnd UTC).
    /// </summary>
    /// <param name="utcTime">Time in UTC.</param>
    /// <returns>True if the time is within the GB working week window.</returns>
    bool IsWithinGbWorkingWeek(DateTime utcTime);

    /// <summary>
    /// Checks if the local restart window (1am-6am local time) overlaps with the GB working week.
    /// </summary>
    /// <param name="localToGbOffsetHours">Offset in hours from local time to GB time (e.g., -5 for EST).</param>
    /// <returns>True if the local window (1am-6am local time) overlaps with any part of the GB working week.</returns>
    bool DoesLocalRestartWindowOverlapWithGbWorkingWeek(int localToGbOffsetHours);

    /// <summary>
    /// Checks if the current local time is within the restart window (1am-6am).
    /// </summary>
    /// <param name="localTime">Current local time (should be DateTime.Now).</param>
    /// <returns>True if current time is between 1am (inclusive) and 6am (exclusive).</returns>
    bool IsWithinLocalRestartWindow(DateTime localTime);

    /// <summary>
    /// Any count above zero is taken to block a restart.
    /// </summary>
    bool AreAuditsRunning(int runningAuditsCount);
}
