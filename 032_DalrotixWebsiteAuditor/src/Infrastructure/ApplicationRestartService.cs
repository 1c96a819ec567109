using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Serilog;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Restarts the desktop back end after <see cref="ApplicationRestartConfiguration.MinimumDaysBeforeRestart"/>
/// days of uptime, while no audit runs: first in the local night window, otherwise, when that
/// window never falls in the GB working week, within the GB working week. A restart stops the
/// host; the desktop shell starts the back end again.
/// </summary>
public sealed class ApplicationRestartService : IApplicationRestartService
{
    private readonly ApplicationRestartConfiguration _configuration;
    private readonly Action _restart;
    private readonly ILogger _logger;
    private DateTime? _overdueLoggedOn;

    public ApplicationRestartService(DalrotixConfig dalrotixConfig, IHostApplicationLifetime lifetime, ILogger logger)
        : this(dalrotixConfig.ApplicationRestart ?? new ApplicationRestartConfiguration(), lifetime.StopApplication, logger)
    {
    }

    internal ApplicationRestartService(ApplicationRestartConfiguration configuration, Action restart, ILogger logger)
    {
        _configuration = configuration;
        _restart = restart;
        _logger = logger.ForContext<ApplicationRestartService>();
    }

    public Task RestartIfRequiredAsync(DateTime? applicationStartTime, int runningAuditsCount)
    {
        if (AreAuditsRunning(runningAuditsCount))
        {
            return Task.CompletedTask;
        }

        var startedAt = StartTimeOf(applicationStartTime);
        var utcNow = DateTime.UtcNow;
        if (!HasBeenRunningSufficientTime(startedAt, utcNow, _configuration.MinimumDaysBeforeRestart))
        {
            return Task.CompletedTask;
        }

        var inLocalWindow = IsWithinLocalRestartWindow(DateTime.Now);
        if (!inLocalWindow
            && (DoesLocalRestartWindowOverlapWithGbWorkingWeek(LocalToGbOffsetHours(utcNow)) || !IsWithinGbWorkingWeek(utcNow)))
        {
            return Task.CompletedTask;
        }

        _logger.Warning(
            "Restarting the application after running since {ApplicationStartTime} ({Window})",
            startedAt,
            inLocalWindow ? "local restart window" : "GB working week");
        _restart();
        return Task.CompletedTask;
    }

    public void LogIfOverdue(DateTime? applicationStartTime)
    {
        var startedAt = StartTimeOf(applicationStartTime);
        var utcNow = DateTime.UtcNow;
        var overdueAfterDays = _configuration.MinimumDaysBeforeRestart + _configuration.OverdueAlertThresholdDays;

        // Called on every scheduler tick, so the warning is written at most once a day.
        if (!HasBeenRunningSufficientTime(startedAt, utcNow, overdueAfterDays) || _overdueLoggedOn == utcNow.Date)
        {
            return;
        }

        _overdueLoggedOn = utcNow.Date;
        _logger.Warning(
            "Application restart is overdue: running since {ApplicationStartTime}, a restart is due after {MinimumDaysBeforeRestart} days",
            startedAt,
            _configuration.MinimumDaysBeforeRestart);
    }

    public bool HasBeenRunningSufficientTime(DateTime applicationStartTime, DateTime currentUtcTime, int minimumDays)
        => currentUtcTime - applicationStartTime >= TimeSpan.FromDays(minimumDays);

    public bool IsWeekday(DateTime utcTime)
        => utcTime.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    public bool IsWithinGbWorkingWeek(DateTime utcTime)
        => IsWeekday(utcTime)
           && utcTime.Hour >= _configuration.GbWorkingWeekStart
           && utcTime.Hour < _configuration.GbWorkingWeekEnd;

    public bool DoesLocalRestartWindowOverlapWithGbWorkingWeek(int localToGbOffsetHours)
    {
        for (var localHour = _configuration.LocalRestartWindowStart; localHour < _configuration.LocalRestartWindowEnd; localHour++)
        {
            var gbHour = ((localHour - localToGbOffsetHours) % 24 + 24) % 24;
            if (gbHour >= _configuration.GbWorkingWeekStart && gbHour < _configuration.GbWorkingWeekEnd)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsWithinLocalRestartWindow(DateTime localTime)
        => localTime.Hour >= _configuration.LocalRestartWindowStart
           && localTime.Hour < _configuration.LocalRestartWindowEnd;

    public bool AreAuditsRunning(int runningAuditsCount) => runningAuditsCount > 0;

    /// <summary>
    /// The configured start time wins (for debugging), then the caller's, then the process's own.
    /// </summary>
    private DateTime StartTimeOf(DateTime? applicationStartTime)
        => _configuration.ApplicationStartTime
           ?? applicationStartTime
           ?? Process.GetCurrentProcess().StartTime.ToUniversalTime();

    /// <summary>The GB working week is kept in UTC, so the offset is the local zone's UTC offset.</summary>
    private static int LocalToGbOffsetHours(DateTime utcNow)
        => (int)TimeZoneInfo.Local.GetUtcOffset(utcNow).TotalHours;
}
