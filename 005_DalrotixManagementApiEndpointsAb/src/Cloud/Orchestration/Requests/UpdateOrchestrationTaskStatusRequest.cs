/*
 * Sets a new OrchestrationStatus on the orchestration task that has the given Id.
 */
using Dalrotix.Management.Abstractions.Cloud.Orchestration;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Orchestration.Requests;

public sealed class UpdateOrchestrationTaskStatusRequest
{
    public int Id { get; set; }
    public OrchestrationStatus Status { get; set; }
}
