/*
 * Registers the insight routes under an audits route group for API version 1, adds
 * AuthenticationFilter to every endpoint in the group, and supplies the matching OpenAPI tag.
 */
using Dalrotix.Api.Auth;
using Dalrotix.Api.Common.Extensions;
using Microsoft.OpenApi;

namespace Dalrotix.Api.Endpoints.V1.Insights;

public static class V1InsightsEndpointsRegistrations
{
    public static void AddV1InsightsEndpoints(this WebApplication app, string basePath = "")
    {
        var group = app.AddRouteGroup(
            prefix: "audits",
            apiVersion: 1,
            openApiName: "Insights",
            openApiSummary: "Insights",
            openApiDescription: "Insight read operations.",
            openApiTags: ["Insights"],
            basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        // The literal categories segment makes this route distinct from the list route below, even
        // though both start with the same auditId segment.
        group.MapGetEndpoint(
            pattern: "/{auditId}/insights/categories",
            handler: InsightsEndpointHandlers.ListCategories,
            openApiName: "ListInsightCategories",
            openApiSummary: "List Insight Categories",
            openApiDescription: "Returns the distinct categories present in an audit's insights, each with a count, to drive the required category filter on the insight list.");

        // Maps to List. The handler's query parameters default status to triggered, which is the
        // default the description refers to.
        group.MapGetEndpoint(
            pattern: "/{auditId}/insights",
            handler: InsightsEndpointHandlers.List,
            openApiName: "ListInsights",
            openApiSummary: "List Insights",
            openApiDescription: "Returns a paginated list of an audit's insights in a required category, with optional severity filter and sorting. Defaults to triggered insights only; use status=all for the full catalogue or status=passed for insights that did not fire.");
    }

    /// <summary>
    /// Name matches the Insights tag given to the group above.
    /// </summary>
    public static OpenApiTag OpenApiTag() => new()
    {
        Name = "Insights",
        Description = "Endpoints for reading audit insights."
    };
}
