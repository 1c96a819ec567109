namespace Dalrotix.Api.Abstractions.V1.Health.Responses;

/// <summary>
/// Response for health endpoint.
/// </summary>
/// <param name="Status">Status of the service</param>
/// <param name="Version">Version of the service</param>
public sealed record HealthResponse(string Status, string Version);
