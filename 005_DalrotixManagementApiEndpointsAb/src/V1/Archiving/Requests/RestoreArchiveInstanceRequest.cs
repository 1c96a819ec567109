/*
 * Request carrying only a Direction string, set at initialization and empty by default.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Requests;

public sealed class RestoreArchiveInstanceRequest
{
    public string Direction { get; init; } = string.Empty;
}
