namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration;

/// <summary>
/// Configuration for the application restart service
/// </summary>
public class ApplicationRestartConfiguration
{
    /// <summary>
    /// Name of the configuration section these settings bind from.
    /// </summary>
    public const string SectionName = "ApplicationRestart";

    /// <summary>
    /// The date and time when the application was started
    /// </summary>
    public DateTime? ApplicationStartTime { get; set; }

    /// <summary>
    /// Minimum number of days the application must have been running before restart (default: 7 days)
    /// </summary>
    public int MinimumDaysBeforeRestart { get; set; } = DefaultMinimumDaysBeforeRestart;

    /// <summary>
    /// Start hour for GB working week (08:00) - should not restart during this time
    /// </summary>
    public int GbWorkingWeekStart { get; set; } = DefaultGbWorkingWeekStart;

    /// <summary>
    /// End hour for GB working week (12:00) - should not restart during this time
    /// </summary>
    public int GbWorkingWeekEnd { get; set; } = DefaultGbWorkingWeekEnd;

    /// <summary>
    /// Start hour for local restart window (01:00) - only restart during this time
    /// </summary>
    public int LocalRestartWindowStart { get; set; } = DefaultLocalRestartWindowStart;

    /// <summary>
    /// End hour for local restart window (06:00) - only restart during this time  
    /// </summary>
    public int LocalRestartWindowEnd { get; set; } = DefaultLocalRestartWindowEnd;

    /// <summary>
    /// These hours are 0–23 values; the window checks compare whole hours, so 6 means up to but not
    /// including 06:00 when treated as an end bound.
    /// </summary>
    public const int DefaultMinimumDaysBeforeRestart = 7;
    /// <summary>
    /// GB working hours run 8 to 12; a restart window that overlaps them is refused.
    /// </summary>
    public const int DefaultGbWorkingWeekStart = 8;
    public const int DefaultGbWorkingWeekEnd = 12;
    public const int DefaultLocalRestartWindowStart = 1;
    public const int DefaultLocalRestartWindowEnd = 6;
}
