namespace Dalrotix.Api.Abstractions.V1.Hints.Requests;

/// <summary>
/// Request to list all hint categories for an audit.
/// </summary>
/// <param name="AuditId">Audit ID</param>
public sealed record ListHintCategoriesRequest(string AuditId);
