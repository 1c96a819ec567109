/*
 * Serves the audit HTTP endpoints by turning route, query and body values into request records,
 * checking them, and passing them to the audit service. Every handler follows the same order:
 * build the request, resolve a Serilog logger and the matching FluentValidation validator from the
 * request's service provider, validate, and only then resolve IAuditService and call one method on
 * it. The result is wrapped in a DataResult or PageResult envelope, sent as 200, or as 202 with a
 * Location header for start and delete. Known service exceptions become problem details whose
 * error_code extension tells apart cases that share a status code. Pause, Resume and Stop share
 * the private Control helper, and the not-finished conflict is built in one shared helper. The
 * class holds no state, so every dependency comes from the current HttpContext.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Abstractions.V1.Audits.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.Projects;

namespace Dalrotix.Api.Endpoints.V1.Audits;

/// <summary>
/// Endpoint handler methods for audit resources.
/// </summary>
public static class AuditsEndpointHandlers
{
    /// <summary>
    /// Handles page-based audit listing for a project.
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="projectId">The project UUID.</param>
    /// <param name="page">Optional 1-based page number.</param>
    /// <param name="pageSize">Optional page size.</param>
    /// <param name="status">Optional status filter.</param>
    /// <returns>Paginated summaries or typed problem details.</returns>
    public static Results<Ok<PageResult<AuditListItemResponse>>, ValidationProblem, ProblemHttpResult> List(
        HttpContext httpContext,
        string projectId,
        [FromQuery(Name = "page")] int page = 1,
        [FromQuery(Name = "page_size")] int pageSize = 20,
        [FromQuery(Name = "status")] string? status = null)
    {
        // The request is built before anything else so that logging, validation and the service
        // call all see the same values; when the query omits them, page defaults to 1 and
        // page_size to 20.
        var request = new ListAuditsRequest(projectId, page, pageSize, status);
        // GetRequiredService throws if no logger is registered rather than returning null, so a
        // missing registration fails the request before any work is done.
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        // Only whether a status filter was sent is logged, not its value.
        logger.Information(
            "[AuditsEndpointHandlers.List] project_id {ProjectId} page {Page} page_size {PageSize} status {HasStatus}",
            request.ProjectId, request.Page, request.PageSize, request.Status is not null);

        // Range rules for page and page size live in the registered validator, not here; this
        // handler adds no bounds of its own.
        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListAuditsRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.List] validation failed");
            // ToDictionary groups the validation errors by property name into string arrays, which
            // TypedResults.ValidationProblem sends as a 400 response.
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        // The service is resolved only after validation passes, so invalid input never reaches it.
        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // The service returns one page of items plus the total count across all pages; that
            // total is what the page count below is derived from.
            var result = service.List(request);
            // The page count is the total divided by page size, rounded up, and is zero when
            // nothing matched. The cast to double keeps the fraction: 45 items at size 20 gives
            // 2.25, rounded up to 3, where integer division would give 2.
            var totalPages = result.TotalItems == 0
                ? 0
                : (int)Math.Ceiling(result.TotalItems / (double)request.PageSize);
            // The metadata echoes the requested page and page size unchanged, so a page past the
            // last one still reports the requested number alongside whatever items the service
            // returned for it.
            return TypedResults.Ok(new PageResult<AuditListItemResponse>(
                result.Items,
                new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages)));
        }
        catch (ProjectNotFoundException)
        {
            // A missing project is the only service failure mapped here; it becomes a 404 with
            // error_code project_not_found, and any other exception propagates out of the handler.
            logger.Warning("[AuditsEndpointHandlers.List] project not found {ProjectId}", request.ProjectId);
            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
    }

    /// <summary>
    /// Handles getting one audit by id (api/v1/audits/{id}).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="id">The audit UUID.</param>
    /// <returns>Detailed audit metadata or typed problem details.</returns>
    public static Results<Ok<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> Get(
        HttpContext httpContext,
        string id)
    {
        // Get, Summary, Delete, GetStatus and Control all wrap the id in the same GetAuditRequest,
        // so they share one validator and reject the same malformed ids.
        var request = new GetAuditRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[AuditsEndpointHandlers.Get] id {Id}", request.Id);

        // This is the same validator type the other single-audit handlers use, so an id accepted
        // here is accepted by all of them.
        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetAuditRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.Get] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // The audit returned by the service is wrapped in a DataResult envelope; only
            // AuditNotFoundException is caught, so other failures propagate.
            return TypedResults.Ok(new DataResult<AuditResponse>(service.Get(request)));
        }
        catch (AuditNotFoundException)
        {
            // The not-found response carries error_code audit_not_found so clients can tell it
            // apart from the project-level 404 used elsewhere.
            logger.Warning("[AuditsEndpointHandlers.Get] audit not found {Id}", request.Id);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
    }

    /// <summary>
    /// Handles getting the latest audit for a project (api/v1/projects/{projectId}/audits/latest).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="projectId">The project UUID.</param>
    /// <returns>Detailed audit metadata or typed problem details.</returns>
    public static Results<Ok<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> GetLatest(
        HttpContext httpContext,
        string projectId)
    {
        // The project id, not an audit id, is what gets validated and passed to the service here.
        var request = new GetLatestAuditRequest(projectId);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[AuditsEndpointHandlers.GetLatest] project_id {ProjectId}", request.ProjectId);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetLatestAuditRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.GetLatest] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // Two different failures both produce 404 here. A missing project and an existing
            // project with no audit to return are told apart only by the error_code,
            // project_not_found versus audit_not_found.
            return TypedResults.Ok(new DataResult<AuditResponse>(service.GetLatest(request)));
        }
        catch (ProjectNotFoundException)
        {
            // This branch covers an unknown project id; the audit branch below covers a known
            // project that has no latest audit.
            logger.Warning("[AuditsEndpointHandlers.GetLatest] project not found {ProjectId}", request.ProjectId);
            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
        catch (AuditNotFoundException)
        {
            // The detail text matches the single-audit 404, but the log message records that the
            // lookup was by project.
            logger.Warning("[AuditsEndpointHandlers.GetLatest] no latest audit {ProjectId}", request.ProjectId);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
    }

    /// <summary>
    /// Handles getting one audit's summary (api/v1/audits/{id}/summary).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="id">The audit UUID.</param>
    /// <returns>Audit summary or typed problem details.</returns>
    public static Results<Ok<DataResult<AuditSummaryResponse>>, ValidationProblem, ProblemHttpResult> Summary(
        HttpContext httpContext,
        string id)
    {
        // The summary reuses GetAuditRequest, so its id validation is the same as Get's.
        var request = new GetAuditRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[AuditsEndpointHandlers.Summary] id {Id}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetAuditRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.Summary] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // Besides an unknown id, the service can refuse because the audit has not finished;
            // that case becomes a 409 through the shared AuditNotFinished helper rather than a
            // 404.
            return TypedResults.Ok(new DataResult<AuditSummaryResponse>(service.GetSummary(request)));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[AuditsEndpointHandlers.Summary] audit not found {Id}", request.Id);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (AuditNotFinishedException exception)
        {
            // The exception instance is passed on so the shared helper can use its message as the
            // problem detail.
            logger.Warning("[AuditsEndpointHandlers.Summary] audit not finished {Id}", request.Id);
            return AuditNotFinished(exception);
        }
    }

    /// <summary>
    /// Handles starting a new audit for a project (api/v1/projects/{projectId}/audits).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="projectId">The UUID of the project to audit.</param>
    /// <param name="body">Optional launch body with settings overrides.</param>
    /// <returns>The started audit response (202 Accepted) or typed problem details.</returns>
    public static Results<Accepted<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> Start(
    HttpContext httpContext,
    string projectId,
    [FromBody] StartAuditBody? body = null)
    {
        // The body is optional, so a request with no body and a body without overrides both
        // produce a null SettingsOverrides, which the log then reports as has_overrides false.
        var request = new StartAuditRequest(projectId, body?.SettingsOverrides);

        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information(
            "[AuditsEndpointHandlers.Start] project_id {ProjectId} has_overrides {HasOverrides}",
            request.ProjectId, request.SettingsOverrides is not null);

        // Overrides pass through the StartAuditRequest validator before the service sees them.
        var validator = httpContext.RequestServices.GetRequiredService<IValidator<StartAuditRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.Start] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // The service returns the newly created audit, whose id is needed to build the
            // Location header.
            var response = service.Start(request);
            // The Location points at the single-audit path for the new id; for example, id abc
            // gives /api/v1/audits/abc, the same path Get's summary names.
            var location = $"/api/v1/audits/{response.Id}";
            // 202 Accepted with the audit in a DataResult body, rather than 200, so clients can
            // follow the Location header to check on the run.
            return TypedResults.Accepted(location, new DataResult<AuditResponse>(response));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[AuditsEndpointHandlers.Start] project not found {ProjectId}", request.ProjectId);
            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
        catch (Dalrotix.Api.Core.Audits.AuditAlreadyRunningException)
        {
            // A second start for a project that already has a running audit becomes a 409 Conflict
            // with error_code audit_already_running.
            logger.Warning("[AuditsEndpointHandlers.Start] audit already running {ProjectId}", request.ProjectId);
            return TypedResults.Problem(
                detail: "An audit is already running for this project.",
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_already_running" });
        }
        catch (AuditStartFailedException exception)
        {
            // The exception's own message is sent to the client as the problem detail with status
            // 422, so whatever text the service puts in it reaches the caller.
            logger.Warning("[AuditsEndpointHandlers.Start] start failed {ProjectId}", request.ProjectId);
            return TypedResults.Problem(
                detail: exception.Message,
                statusCode: StatusCodes.Status422UnprocessableEntity,
                title: "Unprocessable Entity",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_start_failed" });
        }
    }

    /// <summary>
    /// Pauses one audit (api/v1/audits/{id}/pause).
    /// </summary>
    public static Results<Ok<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> Pause(
        HttpContext httpContext,
        string id)
        => Control(httpContext, id, "Pause", static (service, request) => service.Pause(request));

    /// <summary>
    /// Resumes one audit (api/v1/audits/{id}/resume).
    /// </summary>
    public static Results<Ok<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> Resume(
        HttpContext httpContext,
        string id)
        => Control(httpContext, id, "Resume", static (service, request) => service.Resume(request));

    /// <summary>
    /// Stops one audit (api/v1/audits/{id}/stop).
    /// </summary>
    public static Results<Ok<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> Stop(
        HttpContext httpContext,
        string id)
        => Control(httpContext, id, "Stop", static (service, request) => service.Stop(request));

    /// <summary>
    /// Pause, Resume and Stop all go through this helper. The action name is used only in log
    /// templates, and the apply delegate chooses which service method runs. Validation, not-found
    /// mapping and state-conflict mapping are shared by all three.
    /// </summary>
    private static Results<Ok<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> Control(
        HttpContext httpContext,
        string id,
        string action,
        Func<IAuditService, GetAuditRequest, AuditResponse> apply)
    {
        // All three actions identify the audit by id alone, so the GetAuditRequest used by Get is
        // reused here.
        var request = new GetAuditRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        // The action name is logged as a structured Action property, so one template covers Pause,
        // Resume and Stop.
        logger.Information("[AuditsEndpointHandlers.{Action}] id {Id}", action, request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetAuditRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            // The action is passed again because each log call fills its template separately.
            logger.Warning("[AuditsEndpointHandlers.{Action}] validation failed", action);
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // The delegate is called with the resolved service and the validated request; its
            // returned audit state is what the client receives.
            return TypedResults.Ok(new DataResult<AuditResponse>(apply(service, request)));
        }
        catch (AuditNotFoundException)
        {
            // Not-found handling is the same for all three actions.
            logger.Warning("[AuditsEndpointHandlers.{Action}] audit not found {Id}", action, request.Id);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (InvalidAuditStateException exception)
        {
            // A state change the service refuses, such as one not allowed from the audit's current
            // state, raises InvalidAuditStateException. That becomes a 409 whose detail is the
            // exception's message and whose error_code is invalid_audit_state.
            logger.Warning("[AuditsEndpointHandlers.{Action}] invalid state {Id}", action, request.Id);
            return TypedResults.Problem(
                detail: exception.Message,
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "invalid_audit_state" });
        }
    }

    /// <summary>
    /// Handles discovering audit report column groups (api/v1/audits/{id}/columns).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="id">The audit UUID.</param>
    /// <param name="scope">Optional scope filter.</param>
    /// <returns>Column groups or typed problem details.</returns>
    public static Results<Ok<DataResult<IReadOnlyList<ColumnGroupResponse>>>, ValidationProblem, ProblemHttpResult> DiscoverColumns(
        HttpContext httpContext,
        string id,
        [FromQuery(Name = "scope")] string? scope = null)
    {
        // Scope is an optional query filter; when it is null, the service receives no scope
        // restriction from this handler.
        var request = new DiscoverColumnsRequest(id, scope);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        // As with status in List, only whether a scope was given is logged.
        logger.Information(
            "[AuditsEndpointHandlers.DiscoverColumns] id {Id} scope {HasScope}",
            request.AuditId, request.Scope is not null);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<DiscoverColumnsRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.DiscoverColumns] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // The service's read-only list of column groups is wrapped as is in the DataResult
            // envelope.
            return TypedResults.Ok(new DataResult<IReadOnlyList<ColumnGroupResponse>>(
                service.DiscoverColumns(request)));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[AuditsEndpointHandlers.DiscoverColumns] audit not found {Id}", request.AuditId);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (AuditNotFinishedException exception)
        {
            // Column discovery shares the not-finished 409 mapping with Summary and ListUrls.
            logger.Warning("[AuditsEndpointHandlers.DiscoverColumns] audit not finished {Id}", request.AuditId);
            return AuditNotFinished(exception);
        }
    }

    /// <summary>
    /// Handles deleting one audit (api/v1/audits/{id}).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="id">The audit UUID.</param>
    /// <returns>The deleting audit response (202 Accepted) or typed problem details.</returns>
    public static Results<Accepted<DataResult<AuditResponse>>, ValidationProblem, ProblemHttpResult> Delete(
        HttpContext httpContext,
        string id)
    {
        // Deletion identifies the audit by id alone, so it shares GetAuditRequest and its
        // validator with Get.
        var request = new GetAuditRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[AuditsEndpointHandlers.Delete] id {Id}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetAuditRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.Delete] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // The service returns an audit response for the deletion rather than nothing; its id
            // builds the Location header.
            var response = service.Delete(request);
            // The Location uses the same path form as Start, e.g. /api/v1/audits/abc for id abc.
            var location = $"/api/v1/audits/{response.Id}";
            // The response is 202 Accepted with the returned audit in the body, not 204 No
            // Content.
            return TypedResults.Accepted(location, new DataResult<AuditResponse>(response));
        }
        catch (AuditNotFoundException)
        {
            // Deleting an unknown id gives the same 404 body as Get.
            logger.Warning("[AuditsEndpointHandlers.Delete] audit not found {Id}", request.Id);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
    }

    /// <summary>
    /// Handles getting one audit's live progress (api/v1/audits/{id}/status).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="id">The audit UUID.</param>
    /// <returns>Audit progress snapshot or typed problem details.</returns>
    public static Results<Ok<DataResult<AuditStatusResponse>>, ValidationProblem, ProblemHttpResult> GetStatus(
        HttpContext httpContext,
        string id)
    {
        // The status endpoint validates the id the same way as Get.
        var request = new GetAuditRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[AuditsEndpointHandlers.GetStatus] id {Id}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetAuditRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.GetStatus] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // Unlike Summary, no AuditNotFinishedException is caught here, so this handler's only
            // mapped failure is an unknown audit.
            return TypedResults.Ok(new DataResult<AuditStatusResponse>(service.GetStatus(request)));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[AuditsEndpointHandlers.GetStatus] audit not found {Id}", request.Id);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
    }

    /// <summary>
    /// Handles listing URLs flagged by a hint in an audit
    /// (api/v1/audits/{auditId}/url-filters/{urlFilterId}/urls).
    /// </summary>
    /// <param name="httpContext">HTTP context containing request/user metadata.</param>
    /// <param name="auditId">The audit UUID.</param>
    /// <param name="urlFilterId">The URL filter (hint) UUID.</param>
    /// <param name="page">Optional 1-based page number.</param>
    /// <param name="pageSize">Optional page size.</param>
    /// <returns>Paginated flagged URL details or typed problem details.</returns>
    public static Results<Ok<PageResult<Abstractions.V1.Hints.Responses.HintUrlResponse>>, ValidationProblem, ProblemHttpResult> ListUrls(
        HttpContext httpContext,
        string auditId,
        string urlFilterId,
        [FromQuery(Name = "page")] int page = 1,
        [FromQuery(Name = "page_size")] int pageSize = 50)
    {
        // Both ids are validated together in ListAuditUrlsRequest; page_size defaults to 50 here,
        // compared with 20 in List.
        var request = new ListAuditUrlsRequest(auditId, urlFilterId, page, pageSize);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        // Both ids and the paging values are logged, since a failure below may come from either
        // id.
        logger.Information(
            "[AuditsEndpointHandlers.ListUrls] audit_id {AuditId} url_filter_id {UrlFilterId} page {Page} page_size {PageSize}",
            request.AuditId, request.UrlFilterId, request.Page, request.PageSize);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListAuditUrlsRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[AuditsEndpointHandlers.ListUrls] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IAuditService>();
        try
        {
            // The service returns one page of flagged URLs plus the total count for the filter.
            var result = service.ListUrls(request);
            // Same page-count rule as List: for example, 120 URLs at size 50 gives 2.4, rounded up
            // to 3 pages, and 0 URLs gives 0 pages.
            var totalPages = result.TotalItems == 0
                ? 0
                : (int)Math.Ceiling(result.TotalItems / (double)request.PageSize);
            // As in List, the requested page and size are echoed back in the metadata unchanged.
            return TypedResults.Ok(new PageResult<Abstractions.V1.Hints.Responses.HintUrlResponse>(
                result.Items,
                new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages)));
        }
        catch (AuditNotFoundException)
        {
            // An unknown audit is reported before any hint lookup is mentioned, and uses the
            // shared audit_not_found code.
            logger.Warning("[AuditsEndpointHandlers.ListUrls] audit not found {AuditId}", request.AuditId);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (HintNotFoundException)
        {
            // The URL filter id names a hint inside the audit; when that hint is not found, both
            // ids are logged so the failing pair can be traced.
            logger.Warning(
                "[AuditsEndpointHandlers.ListUrls] hint not found {UrlFilterId} in {AuditId}",
                request.UrlFilterId, request.AuditId);
            // Same 404 status as the missing audit, told apart by error_code hint_not_found.
            return TypedResults.Problem(
                detail: "Hint not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "hint_not_found" });
        }
        catch (AuditNotFinishedException exception)
        {
            // Flagged URLs are refused while the audit has not finished, using the same 409
            // mapping as Summary and DiscoverColumns.
            logger.Warning("[AuditsEndpointHandlers.ListUrls] audit not finished {AuditId}", request.AuditId);
            return AuditNotFinished(exception);
        }
    }

    /// <summary>
    /// Maps <see cref="AuditNotFinishedException"/> to a typed conflict problem.
    /// </summary>
    /// <param name="exception">The exception instance.</param>
    /// <returns>Problem with <c>audit_not_finished</c> error code.</returns>
    private static ProblemHttpResult AuditNotFinished(AuditNotFinishedException exception) =>
        TypedResults.Problem(
            detail: exception.Message,
            statusCode: StatusCodes.Status409Conflict,
            title: "Conflict",
            extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_finished" });
}
