using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;

namespace Dalrotix.Api.Core.Projects;

/// <summary>
/// Project operations for the V1 API and MCP tools; unknown projects raise <see cref="ProjectNotFoundException" />.
/// </summary>
public interface IProjectService
{
    ProjectListResult List(ListProjectsRequest request);

    ProjectResponse Get(GetProjectRequest request);

    ProjectSettingsResponse GetSettings(GetProjectRequest request);

    ProjectResponse Create(CreateProjectRequest request);

    ProjectResponse Update(UpdateProjectRequest request);

    void Delete(GetProjectRequest request);

    ProjectSettingsResponse UpdateSettings(UpdateProjectSettingsRequest request);
}
