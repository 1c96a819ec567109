using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Describes one inbound request for rate-limit accounting.
/// </summary>
/// <param name="InstanceId">The instance identity.</param>
/// <param name="Transport">The request transport.</param>
/// <param name="Target">The REST route or JSON-RPC method for this request.</param>
/// <param name="Principal">The resolved caller, or <see langword="null"/> when unauthenticated.</param>
public sealed record RateLimitContext(
    string InstanceId,
    RateLimitTransport Transport,
    string Target,
    RateLimitPrincipal? Principal = null);
