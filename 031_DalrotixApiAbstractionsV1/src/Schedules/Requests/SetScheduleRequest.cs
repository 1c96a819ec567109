/*
 * Immutable request record with a frequency, a next run time and a nullable start-now flag.
 */
namespace Dalrotix.Api.Abstractions.V1.Schedules.Requests;

public sealed record SetScheduleRequest(string Frequency, DateTime NextRunAt, bool? StartNow);
