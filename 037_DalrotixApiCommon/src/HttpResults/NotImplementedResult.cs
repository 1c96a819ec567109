using Microsoft.AspNetCore.Http.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;

namespace Dalrotix.Api.Common.HttpResults;

/// <summary>
/// Shortcuts for typed results shared by endpoints that return a ProblemDetails body.
/// </summary>
public static class ApiTypedResults {
    private static ProblemHttpResult CreateProblemHttpResult() {
        // The status comes from NotImplementedResult so the body and the documented 599 response
        // stay in step.
        return TypedResults.Problem(new ProblemDetails() {
            Title = "Endpoint not implemented",
            Status = NotImplementedResult.StatusCode,
            Detail = "This endpoint is not yet implemented.",

        });
    }

    /// <summary>
    /// Created once and shared by every caller, so its ProblemDetails must not be mutated per
    /// request.
    /// </summary>
    public static ProblemHttpResult NotImplemented { get; } = CreateProblemHttpResult();
}

/// <summary>
/// Represents an HTTP result that indicates that the requested operation is not implemented by the server.
/// </summary>
/// <remarks>The NotImplementedResult class is typically returned by ASP.NET Core endpoints to communicate
/// that the corresponding functionality has not been implemented. This allows clients to distinguish between temporary
/// unavailability and permanent lack of implementation. The class implements both IStatusCodeHttpResult and
/// IEndpointMetadataProvider, enabling integration with ASP.NET Core's minimal API framework and OpenAPI documentation.</remarks>
public sealed class NotImplementedResult : ProblemDetails, IEndpointMetadataProvider, IStatusCodeHttpResult, IResult {
    /// <summary>
    /// Internal so code outside this assembly cannot create instances.
    /// </summary>
    internal NotImplementedResult() {
    }
    /// <summary>
    /// 599 sits outside the registered HTTP codes; clients and proxies may treat it only as a
    /// generic server error.
    /// </summary>
    public static int StatusCode => 599; // Custom status code

    /// <summary>
    /// Explicit implementation exposes the same 599 through the nullable interface member.
    /// </summary>
    int? IStatusCodeHttpResult.StatusCode => StatusCode;

    Task IResult.ExecuteAsync(HttpContext httpContext) => ExecuteAsync(httpContext);

    /// <summary>
    /// Executes the HTTP response by setting the status code to 599.
    /// </summary>
    /// <param name="httpContext">Represents the HTTP context for the current request and response. Cannot be null.</param>
    /// <returns>A completed task.</returns>
    public static Task ExecuteAsync(HttpContext httpContext) {
        // Only the status is set; no body is written, matching the void response type documented
        // below.
        ArgumentNullException.ThrowIfNull(httpContext);

        httpContext.Response.StatusCode = StatusCode;

        // Complete the response
        return Task.CompletedTask;
    }

    /// <summary>
    /// Populates endpoint metadata by adding a produces response type for HTTP status code 599 with an empty response
    /// body.
    /// </summary>
    /// <remarks>Use this method to extend endpoint metadata with a custom response type, such as for
    /// documentation or response filtering purposes. The produced response indicates that the endpoint may return
    /// HTTP 599, which can be useful for custom error handling or non-standard status codes.</remarks>
    /// <param name="method">The reflected method associated with the endpoint. Cannot be null.</param>
    /// <param name="builder">The endpoint builder to which metadata is added. Cannot be null.</param>
    static void IEndpointMetadataProvider.PopulateMetadata(MethodInfo method, EndpointBuilder builder) {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentNullException.ThrowIfNull(builder);

        // Documents a 599 response with no body for every endpoint whose handler returns this
        // type.
        builder.Metadata.Add(new ProducesResponseTypeMetadata(
            NotImplementedResult.StatusCode,
            typeof(void) // no body
        ));
    }
}
