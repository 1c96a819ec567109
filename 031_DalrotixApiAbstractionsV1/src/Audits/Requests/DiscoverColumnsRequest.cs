/*
 * Request naming an audit by id, with an optional scope defaulting to null.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Requests;

public sealed record DiscoverColumnsRequest(
    string AuditId,
    string? Scope = null);
