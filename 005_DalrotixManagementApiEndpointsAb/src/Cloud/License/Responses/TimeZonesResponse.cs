/*
 * Returns a list of TimeZone values, and the alias avoids a clash with System.TimeZone.
 */
using TimeZone = Dalrotix.Management.Abstractions.Cloud.Time.TimeZone;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.License.Responses;

public class TimeZonesResponse
{
    public List<TimeZone> TimeZoneIds { get; set; } = [];
}
