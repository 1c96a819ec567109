/*
 * Record whose only value is a project identifier, with value-based equality.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record GetLatestAuditRequest(string ProjectId);
