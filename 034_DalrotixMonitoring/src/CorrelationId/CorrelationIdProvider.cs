using Microsoft.AspNetCore.Http;

namespace Dalrotix.Monitoring.CorrelationId;

/// <summary>
///     Resolves the API-owned canonical request/correlation ID from
///     <see cref="RequestCorrelationContext"/>. <see cref="Set"/> supplies an explicit ID, used
///     when there is no HTTP request (background work, message correlation, tests).
/// </summary>
public sealed class CorrelationIdProvider : ICorrelationIdProvider
{
    private readonly IHttpContextAccessor _accessor;
    private string? _explicitId;

    /// <summary>
    /// This builds its own accessor, which reads the ambient HttpContext.
    /// </summary>
    public CorrelationIdProvider() : this(new HttpContextAccessor())
    {
    }

    public CorrelationIdProvider(IHttpContextAccessor accessor) => _accessor = accessor;

    public string Get()
    {
        var context = _accessor.HttpContext;
        // Inside a request, the request's ID always wins over an explicit one. Outside a request,
        // a missing explicit ID throws.
        return context == null
            ? _explicitId ?? throw new InvalidOperationException(
                "No HTTP request context. Supply an explicit operation correlation ID.")
            : RequestCorrelationContext.Resolve(context).RequestId;
    }

    public void Set(string correlationId)
    {
        // An invalid ID is silently ignored, and any earlier explicit ID is kept.
        if (RequestCorrelationContext.IsValid(correlationId))
        {
            _explicitId = correlationId;
        }
    }
}
