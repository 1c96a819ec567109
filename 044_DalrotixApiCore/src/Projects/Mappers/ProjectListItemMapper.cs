/*
 * Turns a ProjectListItem row into a ProjectListItemResponse, passing LastCrawled through
 * ApiDateTime.AsUtc and copying the other four fields unchanged.
 */
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Core.Projects.Queries;

namespace Dalrotix.Api.Core.Projects.Mappers;

public static class ProjectListItemMapper
{
    public static ProjectListItemResponse ToResponse(this ProjectListItem item)
    {
        var lastCrawled = ApiDateTime.AsUtc(item.LastCrawled);

        return new ProjectListItemResponse(item.Uuid, item.Name, item.Url, item.NumberOfCrawls, lastCrawled);
    }
}
