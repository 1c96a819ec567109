using Microsoft.AspNetCore.Http;

namespace Dalrotix.Monitoring.CorrelationId;

/// <summary>
///     The one canonical HTTP request / operation correlation ID, owned by the API. It is the
///     same identity exposed to the host-log scope, the OpenTelemetry activity tag and Serilog
///     events. Inbound `X-Correlation-Id` is honoured; a legacy `X-Request-Id` is accepted as
///     fallback.
/// </summary>
public sealed class RequestCorrelationContext
{
    /// <summary>The Serilog/LogContext/OTel-tag property name.</summary>
    public const string PropertyName = "dalrotix.request.id";
    /// <summary>Inbound fallback honoured for legacy clients and tooling.</summary>
    public const string FallbackHeader = "X-Request-Id";
    /// <summary>
    /// A private object key means no other code can overwrite this entry in Items.
    /// </summary>
    private static readonly object ItemKey = new();

    private RequestCorrelationContext(string requestId) => RequestId = requestId;

    public string RequestId { get; }

    public static RequestCorrelationContext? Get(HttpContext context) =>
        context.Items[ItemKey] as RequestCorrelationContext;

    /// <summary>
    ///     Resolves (or creates) and caches the correlation ID for this request. Inbound
    ///     `X-Correlation-Id`, falling back to `X-Request-Id`, is honoured; absent or invalid IDs
    ///     are replaced with a fresh 32-char lower-case hex GUID.
    /// </summary>
    public static RequestCorrelationContext Resolve(HttpContext context)
    {
        var cached = Get(context);

        if (cached != null)
        {
            return cached;
        }

        var headers = context.Request.Headers;
        // The fallback header is read only when X-Correlation-Id is absent. A present but invalid
        // X-Correlation-Id still wins and produces a fresh GUID.
        if (!headers.TryGetValue("X-Correlation-Id", out var inbound))
        {
            headers.TryGetValue(FallbackHeader, out inbound);
        }

        // Several header values, or one invalid value, are replaced with a 32-char hex GUID, for
        // example "3f2a…" with no dashes.
        var id = inbound.Count == 1 && IsValid(inbound[0])
            ? inbound[0]!
            : Guid.NewGuid().ToString("N");
        var resolved = new RequestCorrelationContext(id);
        // The context is cached, and TraceIdentifier is aligned with it, so later Resolve calls
        // and host logs agree.
        context.Items[ItemKey] = resolved;
        context.TraceIdentifier = id;
        return resolved;
    }

    /// <summary>1-64 chars of [A-Za-z0-9_:-]; a lone "-" and anything else are rejected.</summary>
    public static bool IsValid(string? value) =>
        value is { Length: >= 1 and <= 64 }
        && !value.Equals("-", StringComparison.Ordinal)
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-' or ':');

    public IDisposable BeginScope() => Serilog.Context.LogContext.PushProperty(PropertyName, RequestId);

    public static IDisposable BeginActorScope(string userId, string userNamespace)
    {
        // Blank identities are rejected so the scope never pushes empty values.
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(userNamespace);
        return Serilog.Context.LogContext.Push(
            new Serilog.Core.Enrichers.PropertyEnricher("user.id", userId),
            new Serilog.Core.Enrichers.PropertyEnricher("dalrotix.user.namespace", userNamespace));
    }
}
