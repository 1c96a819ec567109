/*
 * Registers the version 1 audit routes in two route groups, "projects" and "audits", built with
 * the same version, OpenAPI group name and "Audits" tag and then each given AuthenticationFilter.
 * Routes in the first group are keyed by a project id and reach audits through their project,
 * while routes in the second are keyed by the audit's own id. Each mapping pairs a route template
 * and HTTP verb with a handler on AuditsEndpointHandlers plus its OpenAPI name, summary and
 * description. OpenApiTag builds a tag whose name matches the "Audits" tag given to both groups.
 */
using Dalrotix.Api.Auth;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.OpenApi;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Audits.Responses;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Audits;

/// <summary>
/// Registration of the Audits API endpoints (version 1).
/// </summary>
public static class V1AuditsEndpointsRegistrations
{
    /// <summary>Registers the version 1 Audits API endpoints.</summary>
    /// <param name="app">The application builder.</param>
    /// <param name="basePath">The base path for the endpoints.</param>
    public static void AddV1AuditsEndpoints(this WebApplication app, string basePath = "")
    {
        // An audit is read through its owning project — listed and started there — or
        // addressed directly by its own id via the /audits group below.
        var projectRouteGroup = app.AddRouteGroup(
            "projects",
            apiVersion: 1,
            openApiName: "Audits",
            openApiSummary: "Audits",
            openApiDescription: "Audit operations.",
            openApiTags: ["Audits"],
            basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        // The GET here and the POST below share the template "/{projectId}/audits", so only the
        // HTTP verb decides whether a request lists audits or starts one.
        projectRouteGroup.MapGetEndpoint("/{projectId}/audits", AuditsEndpointHandlers.List,
            openApiName: "ListAudits",
            openApiSummary: "List Audits",
            openApiDescription:
                "Returns a paginated list of a project's audits, newest first, optionally filtered by status.");

        // "latest-audit" is its own literal segment beside "audits" rather than under it, so it
        // cannot be read as an audit id.
        projectRouteGroup.MapGetEndpoint("/{projectId}/latest-audit", AuditsEndpointHandlers.GetLatest,
            openApiName: "GetLatestAudit",
            openApiSummary: "Get Latest Audit",
            openApiDescription: "Returns a project's most-recent audit.");

        // Starting an audit goes through the project group, so the new audit's project comes from
        // the route and not from StartAuditBody.
        projectRouteGroup.MapPostEndpoint("/{projectId}/audits", AuditsEndpointHandlers.Start,
            openApiName: "StartAudit",
            openApiSummary: "Start Audit",
            openApiDescription:
                "Starts a new audit for a project, optionally overriding a curated subset of its settings.");

        // A second group is needed because these routes hang off "audits" instead of "projects";
        // the authentication filter is added again since filters on the project group do not reach
        // this group.
        var routeGroup = app.AddRouteGroup(
            "audits",
            apiVersion: 1,
            openApiName: "Audits",
            openApiSummary: "Audits",
            openApiDescription: "Audit operations.",
            openApiTags: ["Audits"],
            basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        // The GET here and the DELETE at the end of the group share "/{id}", told apart only by
        // verb.
        routeGroup.MapGetEndpoint("/{id}", AuditsEndpointHandlers.Get,
            openApiName: "GetAudit",
            openApiSummary: "Get Audit",
            openApiDescription: "Returns a single audit by its id, including its scores.");

        routeGroup.MapGetEndpoint("/{id}/summary", AuditsEndpointHandlers.Summary,
            openApiName: "GetAuditSummary",
            openApiSummary: "Get Audit Summary",
            openApiDescription:
                "Returns a high-level summary of a single audit: scores, URL and hint breakdowns, and a comparison to the previous audit.");

        // Pause, resume and stop are POSTs on literal sub-paths of the same id, so adding another
        // action means another literal segment.
        routeGroup.MapPostEndpoint("/{id}/pause", AuditsEndpointHandlers.Pause,
            openApiName: "PauseAudit",
            openApiSummary: "Pause Audit",
            openApiDescription: "Requests that a running audit be paused.");

        routeGroup.MapPostEndpoint("/{id}/resume", AuditsEndpointHandlers.Resume,
            openApiName: "ResumeAudit",
            openApiSummary: "Resume Audit",
            openApiDescription: "Requests that a paused audit be resumed.");

        routeGroup.MapPostEndpoint("/{id}/stop", AuditsEndpointHandlers.Stop,
            openApiName: "StopAudit",
            openApiSummary: "Stop Audit",
            openApiDescription: "Requests that a running or paused audit be stopped.");

        routeGroup.MapGetEndpoint("/{id}/columns", AuditsEndpointHandlers.DiscoverColumns,
            openApiName: "DiscoverColumns",
            openApiSummary: "Discover Columns",
            openApiDescription: "Returns the URL-data columns available for an audit, grouped by category, " +
                "with an optional scope filter.");

        // Unlike "/{id}", which also returns scores, this route carries only status and progress
        // for repeated polling.
        routeGroup.MapGetEndpoint("/{id}/status", AuditsEndpointHandlers.GetStatus,
            openApiName: "GetAuditStatus",
            openApiSummary: "Get Audit Status",
            openApiDescription: "Returns a lightweight status snapshot for an audit (status and progress), " +
                "available in any state. Use this to poll an audit until it finishes.");

        routeGroup.MapDeleteEndpoint("/{id}", AuditsEndpointHandlers.Delete,
            openApiName: "DeleteAudit",
            openApiSummary: "Delete Audit",
            openApiDescription:
                "Requests that an audit be deleted; the deletion is processed in the background.");

        // This template has three segments and names its values auditId and urlFilterId rather
        // than id, so the route values reach the handler under those names.
        routeGroup.MapGetEndpoint("/{auditId}/{urlFilterId}/urls", AuditsEndpointHandlers.ListUrls,
            openApiName: "ListAuditUrls",
            openApiSummary: "List Audit URLs",
            openApiDescription:
                "Returns a paginated list of the URLs a hint or insight affects, resolved by its url filter id within the audit.");
    }

    /// <summary>
    /// Returns the OpenAPI tag for the Audits endpoints.
    /// </summary>
    /// <returns>The OpenApiTag for audits.</returns>
    public static OpenApiTag OpenApiTag() =>
        new OpenApiTag() { Name = "Audits", Description = "Endpoints for reading audits." };
}
