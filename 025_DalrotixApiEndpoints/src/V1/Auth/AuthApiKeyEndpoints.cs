/*
 * Minimal API handlers for listing, creating, revoking and regenerating API keys, plus the request
 * and response records they use. Each handler resolves IApiKeyManagementService from the request's
 * services and passes RequestAborted so a dropped request cancels the service call. Create checks
 * the body with CreateApiKeyRequestValidator before calling the service. Create and Regenerate
 * return the plaintext secret next to the key summary, and every summary is shaped by ToResponse.
 * An unknown key id becomes a 404 problem built by NotFound.
 */
using System.Globalization;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Endpoints.V1.Auth;

public sealed record CreateApiKeyRequest(string Name, IReadOnlyList<string> Scopes);

/// <summary>
/// Secret holds the plaintext key from the service; in these handlers only Create and Regenerate
/// return it, while List returns summaries alone.
/// </summary>
public sealed record CreatedApiKeyResponse(ApiKeyResponse Key, string Secret);

public sealed record PendingConsentSummary(
    string Token,
    string ClientId,
    string DisplayName,
    IReadOnlyList<string> Scopes,
    DateTimeOffset ExpiresUtc);

public sealed record ConsentStatusResponse(string Status);

public sealed record ConsentDecisionResponse(string Status);

/// <summary>
/// JsonPropertyName pins each key to its snake_case name, so the serializer's naming policy does
/// not change the output.
/// </summary>
public sealed class ProtectedResourceMetadata
{
    [System.Text.Json.Serialization.JsonPropertyName("resource")]
    public required string Resource { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("authorization_servers")]
    public required IReadOnlyList<string> AuthorizationServers { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("scopes_supported")]
    public required IReadOnlyList<string> ScopesSupported { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("bearer_methods_supported")]
    public required IReadOnlyList<string> BearerMethodsSupported { get; init; }
}

public sealed class CreateApiKeyRequestValidator : AbstractValidator<CreateApiKeyRequest>
{
    public CreateApiKeyRequestValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty()
            .MaximumLength(200);
        RuleFor(x => x.Scopes)
            .NotEmpty();
        // An empty scope list fails the NotEmpty rule above, and each entry must be in
        // AuthScopes.All, so one unknown scope rejects the whole request with "Unknown scope."
        RuleForEach(x => x.Scopes)
            .Must(scope => AuthScopes.All.Contains(scope))
            .WithMessage("Unknown scope.");
    }
}

public static class AuthApiKeyEndpointHandlers
{
    public static async Task<Ok<Dalrotix.Api.Abstractions.Common.Responses.DataResult<IReadOnlyList<ApiKeyResponse>>>> List(
        HttpContext httpContext)
    {
        var service = httpContext.RequestServices.GetRequiredService<IApiKeyManagementService>();
        var keys = await service.ListAsync(httpContext.RequestAborted).ConfigureAwait(false);

        return TypedResults.Ok(new DataResult<IReadOnlyList<ApiKeyResponse>>(keys.Select(ToResponse).ToList()));
    }

    public static async Task<Results<Created<DataResult<CreatedApiKeyResponse>>, ValidationProblem>> Create(
        HttpContext httpContext,
        [FromBody] CreateApiKeyRequest request)
    {
        var validator = httpContext.RequestServices.GetRequiredService<IValidator<CreateApiKeyRequest>>();
        // The handler runs validation itself; on failure it returns a 400 ValidationProblem with
        // errors grouped by property name, and the service is never called.
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IApiKeyManagementService>();
        // Keys made through this endpoint are always ApiKeyType.Api; the caller cannot choose
        // the type.
        var created = await service
            .CreateAsync(new ApiKeyCreateRequest(request.Name, ApiKeyType.Api, request.Scopes), httpContext.RequestAborted)
            .ConfigureAwait(false);
        var response = new CreatedApiKeyResponse(ToResponse(created.Summary), created.PlaintextSecret);

        // The Location header is built from the new key's Id, and the body carries the one-time
        // plaintext secret.
        return TypedResults.Created($"/api/v1/auth/api-keys/{created.Summary.Id}", new DataResult<CreatedApiKeyResponse>(response));
    }

    public static async Task<Results<NoContent, ProblemHttpResult>> Revoke(HttpContext httpContext, string keyId)
    {
        var service = httpContext.RequestServices.GetRequiredService<IApiKeyManagementService>();
        var revoked = await service.RevokeAsync(keyId, httpContext.RequestAborted).ConfigureAwait(false);
        // A false result from RevokeAsync is reported as a 404 problem, not as a success.
        return revoked ? TypedResults.NoContent() : NotFound();
    }

    public static async Task<Results<Ok<DataResult<CreatedApiKeyResponse>>, ProblemHttpResult>> Regenerate(
        HttpContext httpContext,
        string keyId)
    {
        var service = httpContext.RequestServices.GetRequiredService<IApiKeyManagementService>();
        var regenerated = await service.RegenerateAsync(keyId, httpContext.RequestAborted).ConfigureAwait(false);
        // A null result means no key matched keyId, so the response is 404 and no secret is
        // returned.
        if (regenerated is null)
        {
            return NotFound();
        }

        return TypedResults.Ok(
            new DataResult<CreatedApiKeyResponse>(new CreatedApiKeyResponse(ToResponse(regenerated.Summary), regenerated.PlaintextSecret)));
    }

    /// <summary>
    /// Type is sent as the enum member's name. Timestamps use the "O" round-trip format under the
    /// invariant culture, so the text does not depend on the server's locale. LastUsedAtUtc and
    /// RevokedAtUtc stay null when unset.
    /// </summary>
    private static ApiKeyResponse ToResponse(ApiKeySummary summary)
    {
        return new ApiKeyResponse(
            summary.Id,
            summary.Name,
            summary.Type.ToString(),
            summary.Scopes,
            summary.CreatedAtUtc.ToString("O", CultureInfo.InvariantCulture),
            summary.LastUsedAtUtc?.ToString("O", CultureInfo.InvariantCulture),
            summary.RevokedAtUtc?.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Revoke and Regenerate share this 404 body, and its error_code extension gives clients a
    /// fixed machine-readable value for a missing key.
    /// </summary>
    private static Microsoft.AspNetCore.Http.HttpResults.ProblemHttpResult NotFound()
    {
        return TypedResults.Problem(
            detail: "API key not found.",
            statusCode: StatusCodes.Status404NotFound,
            title: "Not Found",
            extensions: new Dictionary<string, object?> { ["error_code"] = "api_key_not_found" });
    }
}
