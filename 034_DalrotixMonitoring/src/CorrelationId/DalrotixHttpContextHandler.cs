/*
 * Controls which outbound service requests carry correlation and trace context. Every send first
 * strips a fixed list of correlation, trace and identity headers from the request and its content.
 * A request counts as trusted only if its URI matches a configured destination; a trusted request
 * then gets the current request id as X-Correlation-Id, the current W3C activity id as
 * traceparent, and its own client activity. The trust result is stored in the request options for
 * later checks. The public DelegatingHandler routes Send and SendAsync through the policy and
 * takes the request id from the ambient HttpContext.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Dalrotix.Monitoring.CorrelationId;

/// <summary>
/// Safety boundary for service HTTP paths. Callers never choose trust; the policy
/// does, using an exact-origin/path match plus request metadata.
/// </summary>
internal sealed class ServiceHttpContextPolicy
{
    public const string ActivitySourceName = "Dalrotix.ServiceHttp";
    internal const string RequestIdResolverKey = "Dalrotix.CanonicalRequestIdResolver";

    private static readonly ActivitySource Source = new(ActivitySourceName);
    /// <summary>
    /// Per-request flag written by PrepareRequest and read by IsTrustedRequest; it is false if
    /// PrepareRequest never ran.
    /// </summary>
    private static readonly HttpRequestOptionsKey<bool> TrustedKey = new("Dalrotix.Context.Trusted");
    /// <summary>
    /// Removed from every outgoing request, trusted or not, so only PrepareRequest can put context
    /// back.
    /// </summary>
    private static readonly string[] PrivateHeaders =
    [
        "X-Correlation-Id", "X-Request-Id", "traceparent", "tracestate", "baggage", "Correlation-Context", "Request-Id",
        "user.id", "dalrotix.user.namespace", "dalrotix.principal.id",
        "dalrotix.principal.kind", "dalrotix.account.id", "dalrotix.tenant.id",
        "dalrotix.device.id", "desktop.session.id", "session.id",
        "dalrotix.request.id", "dalrotix.relay.installation.id", "dalrotix.connector.binding.id",
        "X-User-Id", "X-Dalrotix-User-Id", "X-Dalrotix-User-Namespace", "X-Tenant-Id", "X-Account-Id",
    ];
    private readonly Func<string?>? _requestIdResolver;
    private readonly Uri[] _destinations;
    internal ServiceHttpContextPolicy(SocketsHttpHandler transport, IEnumerable<Uri> trustedDestinations, Func<string?>? requestIdResolver)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Invalid entries are dropped silently. A null list trusts nothing, so every request is
        // stripped and none gets context.
        _destinations = (trustedDestinations ?? []).Where(IsValidDestination).ToArray(); _requestIdResolver = requestIdResolver;
        // A successful redirect would move a trusted destination to another origin,
        // and OpenTelemetry's global propagator would add W3C headers for other destinations.
        transport.AllowAutoRedirect = false;
        transport.ActivityHeadersPropagator = null;
    }
    internal static bool IsTrustedRequest(HttpRequestMessage request) =>
        request.Options.TryGetValue(TrustedKey, out var trusted) && trusted;

    /// <summary>
    /// A destination needs an absolute http or https URI with no user info, query or fragment, and
    /// no '%' in its path.
    /// </summary>
    private static bool IsValidDestination(Uri? uri) => uri is { IsAbsoluteUri: true, Scheme: "http" or "https" }
        && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) && !uri.AbsolutePath.Contains('%');
    internal bool IsTrusted(Uri uri) => _destinations.Any(destination => IsTrustedDestination(destination, uri));
    /// <summary>
    /// Ports are compared after Uri applies defaults, so an explicit :443 on https equals no port.
    /// Path example: destination "/api" trusts "/api" and "/api/x" but not "/apix". Destination "/"
    /// trims to "", so every path is trusted.
    /// </summary>
    internal static bool IsTrustedDestination(Uri destination, Uri uri) => IsValidDestination(destination) && IsValidDestinationWithoutQuery(uri) && !IsNoise(uri.AbsolutePath)
        && string.Equals(destination.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase) && string.Equals(destination.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase)
        && destination.Port == uri.Port && (uri.AbsolutePath == destination.AbsolutePath || uri.AbsolutePath.StartsWith(destination.AbsolutePath.TrimEnd('/') + "/", StringComparison.Ordinal));
    /// <summary>
    /// Same as IsValidDestination but allows a query, because outgoing request URIs may carry one.
    /// </summary>
    private static bool IsValidDestinationWithoutQuery(Uri? uri) => uri is { IsAbsoluteUri: true, Scheme: "http" or "https" }
        && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Fragment) && !uri.AbsolutePath.Contains('%');

    public static void RemoveCallerContext(HttpRequestMessage request)
    {
        foreach (var name in PrivateHeaders) { request.Headers.Remove(name); request.Content?.Headers.Remove(name); }
    }
    private Activity? PrepareRequest(HttpRequestMessage request)
    {
        RemoveCallerContext(request);
        // A null or invalid URI is untrusted. The trust flag is stored before any header is added.
        var trusted = IsTrusted(request.RequestUri!); request.Options.Set(TrustedKey, trusted); var measured = trusted ? StartActivity() : null;
        if (trusted)
        {
            var requestId = _requestIdResolver?.Invoke();
            // The header was just stripped, so this is its only value.
            if (requestId is not null) { _ = request.Headers.TryAddWithoutValidation("X-Correlation-Id", requestId); measured?.SetTag("dalrotix.request.id", requestId); }
            // If StartActivity succeeded, Activity.Current is the new client activity, so
            // downstream spans become its children.
            if (Activity.Current is { IdFormat: ActivityIdFormat.W3C } current && current.Id is { } traceparent) _ = request.Headers.TryAddWithoutValidation("traceparent", traceparent);
        }
        return measured;
    }
    // The transport activity must be disposed before the caller observes the
    // returned response; ActivityListener cleanup is not ordered by response
    // disposal and can report the shared HttpClient activity as overlapping.
    internal HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken, Func<HttpRequestMessage, CancellationToken, HttpResponseMessage> send)
    {
        // The parent is captured before the activity starts so StopActivity can restore it. The
        // suppression scope keeps OpenTelemetry instrumentation quiet during the inner send.
        var parent = Activity.Current; var activity = PrepareRequest(request); var suppression = global::OpenTelemetry.SuppressInstrumentationScope.Begin();
        // Any status code is recorded, and error codes such as 500 do not set an error status.
        try { var response = send(request, cancellationToken); activity?.SetTag("http.response.status_code", (int)response.StatusCode); return response; }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { activity?.SetTag("outcome", "cancelled"); throw; }
        catch (HttpRequestException) { activity?.SetStatus(ActivityStatusCode.Error); throw; }
        finally { suppression.Dispose(); StopActivity(activity, parent); }
    }

    /// <summary>
    /// Async twin of Send with the same tagging, suppression and cleanup order.
    /// </summary>
    internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send)
    {
        var parent = Activity.Current; var activity = PrepareRequest(request); var suppression = global::OpenTelemetry.SuppressInstrumentationScope.Begin();
        try { var response = await send(request, cancellationToken).ConfigureAwait(false); activity?.SetTag("http.response.status_code", (int)response.StatusCode); return response; }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { activity?.SetTag("outcome", "cancelled"); throw; }
        catch (HttpRequestException) { activity?.SetStatus(ActivityStatusCode.Error); throw; }
        finally { suppression.Dispose(); StopActivity(activity, parent); }
    }

    /// <summary>
    /// Returns null when no listener samples this source.
    /// </summary>
    private static Activity? StartActivity()
    {
        var parent = Activity.Current;
        try { return Source.StartActivity("HTTP service", ActivityKind.Client); }
        // Tracing is secondary. A leaked callback must not make a send path fail
        // or make unrelated work inherit this activity.
        catch (Exception)
        {
            // A listener that threw after changing Activity.Current would otherwise leave it set
            // for unrelated work.
            if (!ReferenceEquals(Activity.Current, parent)) StopActivity(Activity.Current, parent);
            return null;
        }
    }

    private static void StopActivity(Activity? activity, Activity? parent)
    {
        // Dispose failures are swallowed, and Activity.Current is reset to the parent even when
        // activity is null.
        try { activity?.Dispose(); }
        catch (Exception) { }
        finally { Activity.Current = parent; }
    }
    /// <summary>
    /// Case-insensitive. "/health" and anything under "/health/" count, but only exact matches of
    /// the metrics and OTLP paths, so "/metrics/x" is not noise. Noise paths are never trusted.
    /// </summary>
    internal static bool IsNoise(string? path) => path is not null && (path.Equals("/health", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("/health/", StringComparison.OrdinalIgnoreCase) || path.Equals("/metrics", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/v1/logs", StringComparison.OrdinalIgnoreCase) || path.Equals("/v1/traces", StringComparison.OrdinalIgnoreCase) || path.Equals("/v1/metrics", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Transition facade retained for existing callers only. Prefer constructing
/// ServiceHttpContextPolicy before SocketsHttpHandler lifecycle wrappers and use
/// the returned HttpClient directly.
/// </summary>
public sealed class DalrotixHttpContextHandler : DelegatingHandler
{
    public const string ActivitySourceName = ServiceHttpContextPolicy.ActivitySourceName;
    private readonly ServiceHttpContextPolicy _policy;
    /// <summary>
    /// HttpContextAccessor reads the HttpContext of the current async flow, so the resolver returns
    /// null outside a request.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor = new HttpContextAccessor();

    public DalrotixHttpContextHandler(SocketsHttpHandler transport, IEnumerable<Uri>? trustedDestinations = null)
    {
        // Called once for each trusted request to fetch the id of the current inbound request.
        _policy = new ServiceHttpContextPolicy(transport, trustedDestinations, () =>
            _contextAccessor.HttpContext is { } context ? RequestCorrelationContext.Resolve(context).RequestId : null);
        InnerHandler = transport;
    }

    /// <summary>
    /// The private subtype marks clients built here so OwnsTransport can identify them.
    /// </summary>
    public static HttpClient CreateClient(SocketsHttpHandler transport, IEnumerable<Uri>? trustedDestinations = null) =>
        new ContextHttpClient(new DalrotixHttpContextHandler(transport, trustedDestinations));
    public static bool OwnsTransport(HttpClient client) => client is ContextHttpClient;

    private sealed class ContextHttpClient(HttpMessageHandler handler) : HttpClient(handler);

    public static bool IsTrustedRequest(HttpRequestMessage request) => ServiceHttpContextPolicy.IsTrustedRequest(request);
    public static void RemoveCallerContext(HttpRequestMessage request) => ServiceHttpContextPolicy.RemoveCallerContext(request);
    protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        => _policy.Send(request, cancellationToken, base.Send);
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => _policy.SendAsync(request, cancellationToken, base.SendAsync);
}
