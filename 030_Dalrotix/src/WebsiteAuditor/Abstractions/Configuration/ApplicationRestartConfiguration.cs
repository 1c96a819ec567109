namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration;

/// <summary>
/// Configuration for automatic application restart behavior.
/// Restarts to ensure crawler dependencies (such as browsers) remain current.
/// </summary>
public class ApplicationRestartConfiguration
{
    /// <summary>
    /// Section name for binding in appsettings.json.
    /// </summary>
    public const string SectionName = "ApplicationRestart";

    /// <summary>
    /// Default minimum days before restart is considered.
    /// </summary>
    public const int DefaultMinimumDaysBeforeRestart = 7;

    /// <summary>
    /// Default overdue alert threshold in days.
    /// </summary>
    public const int DefaultOverdueAlertThresholdDays = 14;

    /// <summary>
    /// Default GB working week start hour (8am UTC = 9am BST).
    /// </summary>
    public const int DefaultGbWorkingWeekStart = 8;

    /// <summary>
    /// Default GB working week end hour (12pm UTC = 1pm BST).
    /// </summary>
    public const int DefaultGbWorkingWeekEnd = 12;

    /// <summary>
    /// Default local restart window start hour (1am local time).
    /// </summary>
    public const int DefaultLocalRestartWindowStart = 1;

    /// <summary>
    /// Default local restart window end hour (6am local time).
    /// </summary>
    public const int DefaultLocalRestartWindowEnd = 6;

    /// <summary>
    /// Custom application start time for debugging purposes.
    /// If set, overrides the background service's actual start time.
    /// Use "yyyy-MM-dd" format in appsettings.json.
    /// </summary>
    public DateTime? ApplicationStartTime { get; set; }

    /// <summary>
    /// Minimum days the application must run before restart is considered.
    /// Ensures dependencies have time to update between restarts.
    /// </summary>
    public int MinimumDaysBeforeRestart { get; set; } = DefaultMinimumDaysBeforeRestart;

    /// <summary>
    /// Days after MinimumDaysBeforeRestart that triggers an overdue alert.
    /// </summary>
    public int OverdueAlertThresholdDays { get; set; } = DefaultOverdueAlertThresholdDays;

    /// <summary>
    /// GB working week start hour in UTC.
    /// Default: 8 (8am UTC = 9am BST).
    /// </summary>
    public int GbWorkingWeekStart { get; set; } = DefaultGbWorkingWeekStart;

    /// <summary>
    /// GB working week end hour in UTC.
    /// Default: 12 (12pm UTC = 1pm BST).
    /// </summary>
    public int GbWorkingWeekEnd { get; set; } = DefaultGbWorkingWeekEnd;

    /// <summary>
    /// Start hour in local timezone for highest-priority restart window.
    /// Default: 1 (1am).
    /// </summary>
    public int LocalRestartWindowStart { get; set; } = DefaultLocalRestartWindowStart;

    /// <summary>
    /// End hour in local timezone for highest-priority restart window.
    /// Default: 6 (6am). This 5-hour window is prioritized over the GB working week.
    /// </summary>
    public int LocalRestartWindowEnd { get; set; } = DefaultLocalRestartWindowEnd;
}
