/*
 * Result of cancelling pending updates: a message and the number cancelled.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Cloud.CloudUpdate.Responses;

public sealed class CancelPendingUpdatesResponse
{
    public string Message { get; init; } = null!;

    public int CancelledCount { get; init; }
}
