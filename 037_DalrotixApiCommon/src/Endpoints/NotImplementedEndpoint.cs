using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace Dalrotix.Api.Common.Endpoints;

/// <summary>
/// Represents an API endpoint handler that returns a successful result with no content.
/// </summary>
/// <remarks>This class is typically used as a placeholder for endpoints that are not yet implemented or as a
/// default response for HTTP GET requests. The handler always returns an HTTP 200 (OK) response without a response body,
/// regardless of input. It is suitable for scenarios where a minimal endpoint is required to signal successful
/// processing, such as health checks or prototyping.</remarks>
public sealed class NotImplementedEndpoint {
    /// <summary>
    /// Always answers 200 with no body, unlike ApiTypedResults.NotImplemented, which answers 599
    /// with a problem body.
    /// </summary>
    public static async Task<IResult> Handler() {
        return await Task.FromResult(Results.Ok());
    }
}
