/*
 * Lists system time zones and gives the current UTC time, shifted by whole hours or converted to a
 * named zone.
 */
using System.Collections.ObjectModel;

namespace Dalrotix.Core.Utilities;

public static class DateTimeHelper
{
	public static ReadOnlyCollection<TimeZoneInfo> GetListOfTimeZones()
	{
		return TimeZoneInfo.GetSystemTimeZones();
	}

	/// <summary>
	/// Ignores the receiver; hours = -5 yields UtcNow minus five hours.
	/// </summary>
	public static DateTime ToTimeZone(this DateTime dateTime, int hours = 0)
	{
		if (hours == 0)
		{
			return DateTime.UtcNow; //UTC time = Default timezone
		}

		return DateTime.UtcNow.AddHours(hours);
	}

	public static DateTime ToTimeZone(this DateTime dateTime, string timeZoneName = "") //Given timezone
	{
		return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById(timeZoneName));
	}
}
