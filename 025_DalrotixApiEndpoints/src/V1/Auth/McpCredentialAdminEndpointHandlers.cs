/*
 * Handles listing, creating and deleting MCP credentials on the internal admin routes. Each
 * handler resolves McpCredentialService from the request's services and passes the request's
 * cancellation token to every async call. Create runs in a fixed order: read the JSON body,
 * validate it, check the count against the cap, then create. Any failure along the way writes a
 * problem response through WriteProblemAsync and returns early, so later steps never run.
 */
using FluentValidation;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Dalrotix.Api.Auth;

namespace Dalrotix.Api.Endpoints.V1.Auth;

/// <summary>
/// Request handlers for the <c>/internal/mcp-credentials</c> admin endpoints, mapped via
/// <see cref="McpCredentialAdminEndpoints.MapMcpCredentialAdminEndpoints"/>. Every handler first
/// runs <see cref="RelayDenial.TryRejectAsync"/> and stops when the request was rejected.
/// </summary>
public static class McpCredentialAdminEndpointHandlers
{
    /// <summary>
    /// The soft cap on the number of persisted credentials. Once this many exist, creation is
    /// refused with a 422 problem.
    /// </summary>
    private const int SoftCap = 25;

    public static async Task List(HttpContext context)
    {
        if (await RelayDenial.TryRejectAsync(context).ConfigureAwait(false))
        {
            return;
        }

        // The service is looked up per request, so a missing registration fails here at request
        // time, not at startup.
        McpCredentialService service = context.RequestServices.GetRequiredService<McpCredentialService>();

        IReadOnlyList<McpCredentialSummary> summaries = await service
            .ListAsync(context.RequestAborted)
            .ConfigureAwait(false);

        await context.Response.WriteAsJsonAsync(summaries, context.RequestAborted).ConfigureAwait(false);
    }

    public static async Task Create(HttpContext context)
    {
        if (await RelayDenial.TryRejectAsync(context).ConfigureAwait(false))
        {
            return;
        }

        CreateMcpCredentialRequest? request = await context.Request
            .ReadFromJsonAsync<CreateMcpCredentialRequest>(context.RequestAborted)
            .ConfigureAwait(false);

        // A body that deserializes to null, such as the JSON literal null, is answered with 400
        // before validation runs.
        if (request is null)
        {
            await WriteProblemAsync(
                    context,
                    StatusCodes.Status400BadRequest,
                    "Invalid request",
                    "The request body could not be read.")
                .ConfigureAwait(false);
            return;
        }

        IValidator<CreateMcpCredentialRequest> validator =
            context.RequestServices.GetRequiredService<IValidator<CreateMcpCredentialRequest>>();

        var validationResult = await validator.ValidateAsync(request, context.RequestAborted).ConfigureAwait(false);

        if (!validationResult.IsValid)
        {
            // All validator messages are joined with single spaces into one detail string; two
            // failures give "first message second message".
            await WriteProblemAsync(
                    context,
                    StatusCodes.Status400BadRequest,
                    "Submitted data was not valid.",
                    string.Join(' ', validationResult.Errors.Select(e => e.ErrorMessage)))
                .ConfigureAwait(false);
            return;
        }

        McpCredentialService service = context.RequestServices.GetRequiredService<McpCredentialService>();

        // The cap is enforced by listing every credential and counting them. With 24 existing,
        // creation goes ahead; with 25, the request is refused with 422.
        IReadOnlyList<McpCredentialSummary> existing = await service
            .ListAsync(context.RequestAborted)
            .ConfigureAwait(false);

        if (existing.Count >= SoftCap)
        {
            await WriteProblemAsync(
                    context,
                    StatusCodes.Status422UnprocessableEntity,
                    "Credential limit reached",
                    $"No more than {SoftCap} MCP credentials may exist. Delete one before creating another.")
                .ConfigureAwait(false);
            return;
        }

        try
        {
            McpCredentialCreated created = await service
                .CreateAsync(request.DisplayName, request.CustomRedirectUri, context.RequestAborted)
                .ConfigureAwait(false);

            // The status code is set before the body is written, because the status goes out with
            // the first write.
            context.Response.StatusCode = StatusCodes.Status201Created;
            await context.Response.WriteAsJsonAsync(created, context.RequestAborted).ConfigureAwait(false);
        }
        catch (McpCredentialConflictException)
        {
            // A client-id collision during creation is reported as 409 rather than surfacing as an
            // unhandled exception, and the message invites a retry.
            await WriteProblemAsync(
                    context,
                    StatusCodes.Status409Conflict,
                    "Conflict",
                    "The credential could not be created because of a client-id collision. Try again.")
                .ConfigureAwait(false);
        }
    }

    public static async Task Delete(HttpContext context, string clientId)
    {
        if (await RelayDenial.TryRejectAsync(context).ConfigureAwait(false))
        {
            return;
        }

        McpCredentialService service = context.RequestServices.GetRequiredService<McpCredentialService>();

        bool deleted = await service
            .DeleteAsync(clientId, context.RequestAborted)
            .ConfigureAwait(false);

        // DeleteAsync reports false when no credential matched the client id, which is answered
        // with 404.
        if (!deleted)
        {
            await WriteProblemAsync(
                    context,
                    StatusCodes.Status404NotFound,
                    "Not Found",
                    "No credential with that client id exists.")
                .ConfigureAwait(false);
            return;
        }

        // Success is signalled only by the 204 status; no body is written.
        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    /// <summary>
    /// Every problem response from these handlers carries the same "invalid_request" code,
    /// including the 404, 409 and 422 cases, and passes null for the final argument.
    /// </summary>
    private static Task WriteProblemAsync(HttpContext context, int statusCode, string title, string detail) =>
        context.RequestServices.GetRequiredService<AuthProblemWriter>()
            .WriteAsync(context, statusCode, title, detail, "invalid_request", null);
}
