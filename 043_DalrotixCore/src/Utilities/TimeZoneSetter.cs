/*
 * Validates time-zone ids against the system list and changes the Windows time zone by running
 * tzutil.exe in the background.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Dalrotix.Core.Utilities
{
    public static class TimeZoneSetter
    {
        /// <summary>
        /// Filled once by the static constructor and never refreshed, even after SetWindowsTimeZone
        /// clears the TimeZoneInfo cache.
        /// </summary>
        private static readonly ReadOnlyCollection<TimeZoneInfo> _timeZones;

        public static ReadOnlyCollection<TimeZoneInfo> TimeZones => _timeZones;

        static TimeZoneSetter()
        {
            _timeZones = TimeZoneInfo.GetSystemTimeZones();
        }

        /// <summary>
        /// Exact, case-sensitive id match; null or empty input is invalid.
        /// </summary>
        public static bool IsValidTimeZoneId(string timeZoneId) =>
            !string.IsNullOrEmpty(timeZoneId) && TimeZones.Any(t => string.Equals(t.Id, timeZoneId, StringComparison.Ordinal));


        /// <summary>
        /// Somewhat hacky, but until TZ DB is updated, users can't select an updated time zone
        /// </summary>
        public static bool SetWindowsTimeZone(string timeZoneId)
        {
            if (!IsValidTimeZoneId(timeZoneId))
            {
                return false;
            }

            // Fire and forget: true is returned once the id is valid, before tzutil runs, and
            // failures inside the task are swallowed.
            Task.Run(() =>
            {
                try
                {
                    var process = Process.Start(new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "tzutil.exe",
                        Arguments = $"/s \"{timeZoneId}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });

                    if (process != null)
                    {
                        process.WaitForExit();
                        // Runs only after tzutil exits, so TimeZoneInfo.Local is read afresh next
                        // time.
                        TimeZoneInfo.ClearCachedData();
                    }
                }
                catch
                {
                    // NOOP
                }
            });

            return true;
        }
    }
}
