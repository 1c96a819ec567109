/*
 * Pairs a project Id with one whole settings input for an update.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record UpdateProjectSettingsRequest(string Id, ProjectSettingsInput Settings);
