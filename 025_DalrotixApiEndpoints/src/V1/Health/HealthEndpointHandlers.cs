/*
 * Answers the health check with a constant payload: status "healthy" plus the fixed version,
 * wrapped in DataResult and returned as 200 OK.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Health.Responses;

namespace Dalrotix.Api.Endpoints.V1.Health;

public static class HealthEndpointHandlers
{
    /// <summary>
    /// A literal, not read from assembly metadata.
    /// </summary>
    private const string ApiVersion = "1.0.0";

    public static Ok<DataResult<HealthResponse>> Get()
    {
        return TypedResults.Ok(new DataResult<HealthResponse>(new HealthResponse(
            Status: "healthy",
            Version: ApiVersion)));
    }
}
