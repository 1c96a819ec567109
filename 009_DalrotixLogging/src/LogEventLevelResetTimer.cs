/*
 * Sets a level switch to one minimum level at once and, after the given number of hours, sets it
 * to a reset level, using one static one-shot timer. Calling Set again disposes the pending timer
 * and restarts the countdown. For example, Set(2, sw, Debug, Information) logs at Debug now and
 * returns to Information after 7,200,000 ms.
 */
namespace Dalrotix.Logging;

using System;
using Serilog.Core;
using Serilog.Events;

internal static class LogEventLevelResetTimer
{
    private static System.Timers.Timer? _logEventLevelTimer;
    private static bool _isDisposed;

    public static void Set(int hours, LoggingLevelSwitch levelSwitch, LogEventLevel logEventLevel, LogEventLevel resetLogEventLevel)
    {
        //handle timer lifetime
        void timer(object? sender, System.Timers.ElapsedEventArgs e)
        {
            levelSwitch.MinimumLevel = resetLogEventLevel;
            if (_isDisposed) return;
            _logEventLevelTimer?.Dispose();
            _isDisposed = true;
            _logEventLevelTimer = null;
        }

        if (_logEventLevelTimer != null && !_isDisposed)
        {
            _logEventLevelTimer.Stop();
            _logEventLevelTimer.Elapsed -= timer;
            _logEventLevelTimer.Dispose();
            _isDisposed = true;
        }

        _logEventLevelTimer = new System.Timers.Timer()
        {
            Enabled = true,
            AutoReset = false,
            Interval = TimeSpan.FromHours(hours).TotalMilliseconds
        };
        _logEventLevelTimer.Elapsed += timer;
        _logEventLevelTimer.Start();
        _isDisposed = false;
        levelSwitch.MinimumLevel = logEventLevel;
    }
}
