/*
 * Carries a new project's name and URL; its settings may be omitted.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record CreateProjectRequest(string Name, string Url, ProjectSettingsInput? Settings = null);
