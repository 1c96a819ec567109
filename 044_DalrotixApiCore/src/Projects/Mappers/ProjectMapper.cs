/*
 * Turns a ProjectDetail row into a ProjectResponse: LastCrawled goes through ApiDateTime.AsUtc,
 * the scalar fields are copied, and ScheduleMapper builds the schedule part from the same detail.
 */
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Core.Projects.Queries;

namespace Dalrotix.Api.Core.Projects.Mappers;

public static class ProjectMapper
{
    public static ProjectResponse ToResponse(this ProjectDetail detail)
    {
        var lastCrawled = ApiDateTime.AsUtc(detail.LastCrawled);

        return new ProjectResponse(
            detail.Uuid,
            detail.Name,
            detail.Url,
            detail.Description,
            detail.NumberOfCrawls,
            lastCrawled,
            ScheduleMapper.ToScheduleResponse(detail));
    }
}
