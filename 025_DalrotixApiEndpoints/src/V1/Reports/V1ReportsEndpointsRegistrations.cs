/*
 * Maps the list and get report routes onto an authenticated "audits" route group and supplies the
 * matching OpenAPI tag. AddV1ReportsEndpoints runs once on the WebApplication during startup.
 */
using Dalrotix.Api.Auth;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Reports;

public static class V1ReportsEndpointsRegistrations
{
    public static void AddV1ReportsEndpoints(this WebApplication app, string basePath = "")
    {
        // The filter sits on the group, so it runs for both endpoints mapped below.
        var audits = app.AddRouteGroup(
            "audits", 1, "Reports", "Reports", "Audit report snapshots.", ["Reports"], basePath).AddEndpointFilter<AuthenticationFilter>();

        // The {auditId} and {slug} route segments bind to the handler parameters of the same
        // names.
        audits.MapGetEndpoint(
            "/{auditId}/reports",
            ReportsEndpointHandlers.List,
            "ListReports",
            "List Reports",
            "Returns the report catalogue (slug, title, description) for an audit.");

        audits.MapGetEndpoint(
            "/{auditId}/reports/{slug}",
            ReportsEndpointHandlers.Get,
            "GetReport",
            "Get Report",
            "Returns one report's full snapshot for an audit, rebuilding from the audit database when stale.");
    }

    /// <summary>
    /// The tag name matches the "Reports" tag the group uses, so both endpoints appear under it.
    /// </summary>
    public static OpenApiTag OpenApiTag() => new()
    {
        Name = "Reports",
        Description = "Audit report snapshots."
    };
}
