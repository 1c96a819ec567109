/*
 * Immutable record that carries only the identifier of one audit.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record GetAuditRequest(string Id);
