namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

/// <summary>
/// Restarts are gated on uptime, weekday, time windows and running audits together.
/// </summary>
public interface IApplicationRestartService
{
    /// <summary>
    /// Evaluates if the application should be restarted based on configured conditions
    /// </summary>
    /// <param name="applicationStartTime">When the application was started</param>
    /// <param name="runningAuditsCount">Number of currently running audits</param>
    /// <returns>Task that completes when restart logic has been evaluated</returns>
    Task RestartIfRequiredAsync(DateTime? applicationStartTime, int runningAuditsCount);

    /// <summary>
    /// Evaluates if the application should be restarted based on configured conditions
    /// </summary>
    /// <param name="applicationStartTime">When the application was started</param>
    /// <param name="currentUtcTime">The time when the evalution takes place in UTC</param>
    /// <param name="minimumDays">Minimum number of days the application must have been running</param>
    /// <returns>True if the application has been running for the minimum required time</returns>
    bool HasBeenRunningSufficientTime(
        DateTime applicationStartTime,
        DateTime currentUtcTime,
        int minimumDays
    );

    /// <summary>
    /// Checks if it's currently a weekday (Monday-Friday)
    /// </summary>
    /// <param name="utcTime">The time when the evalution takes place in UTC</param>
    /// <returns>True if it's a weekday</returns>
    bool IsWeekday(DateTime utcTime);

    /// <summary>
    /// Checks if current time falls within GB working week (08:00-12:00 GB time)
    /// </summary>
    /// <param name="utcTime">The time when the evalution takes place in UTC</param>
    /// <returns>True if within working week hours in GB timezone</returns>
    bool IsWithinGbWorkingWeek(DateTime utcTime);

    /// <summary>
    /// Checks if local restart window (01:00-06:00) overlaps with GB working week (08:00-12:00)
    /// </summary>
    /// <returns>True if there's an overlap that should prevent restarts</returns>
    bool DoesLocalRestartWindowOverlapWithGbWorkingWeek(int localToGbOffsetHours);

    /// <summary>
    /// Checks if current time falls within local restart window (01:00-06:00)
    /// </summary>
    /// <returns>True if within local restart window</returns>
    bool IsWithinLocalRestartWindow(DateTime localTime);

    /// <summary>
    /// Checks if there are currently running audits
    /// </summary>
    /// <param name="runningAuditsCount">Number of currently running audits</param>
    /// <returns>True if there are running audits</returns>
    bool AreAuditsRunning(int runningAuditsCount);
}
