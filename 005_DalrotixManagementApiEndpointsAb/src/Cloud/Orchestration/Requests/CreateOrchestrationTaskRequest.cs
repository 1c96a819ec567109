/*
 * Positional record holding a UUID and an orchestration type, compared by value like any record.
 */
using Dalrotix.Management.Abstractions.Cloud.Orchestration;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Orchestration.Requests;

public sealed record CreateOrchestrationTaskRequest(string Uuid, OrchestrationType Type);
