/*
 * Positional record that pairs a UUID with an orchestration type, and record equality compares
 * both values.
 */
using Dalrotix.Management.Abstractions.Cloud.Orchestration;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.Cloud.Orchestration.Requests;

public sealed record CreateCreateCloudOrchestrationTaskRequest(string Uuid, OrchestrationType Type);
