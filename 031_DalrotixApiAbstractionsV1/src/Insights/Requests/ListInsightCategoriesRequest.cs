/*
 * Immutable request that carries only the audit identifier whose insight categories are to be
 * listed.
 */
namespace Dalrotix.Api.Abstractions.V1.Insights.Requests;

public sealed record ListInsightCategoriesRequest(
    string AuditId
);
