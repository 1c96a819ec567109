/*
 * Immutable record pairing a project identifier with a deleted-or-not flag.
 */
namespace Dalrotix.Api.Abstractions.V1.Schedules.Responses;

public sealed record ScheduleDeletedResult(string ProjectId, bool Deleted);
