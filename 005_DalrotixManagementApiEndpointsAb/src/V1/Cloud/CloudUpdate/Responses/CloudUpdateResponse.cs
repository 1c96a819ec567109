/*
 * Result of scheduling a cloud update: message, version, update type, optional license type text,
 * and the count of containers scheduled.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Cloud.CloudUpdate.Responses;

public sealed class CloudUpdateResponse
{
    public string Message { get; init; } = null!;

    public string Version { get; init; } = null!;

    public string UpdateType { get; init; } = null!;

    public string? CloudLicenseType { get; init; }

    public int ContainersScheduled { get; init; }
}
