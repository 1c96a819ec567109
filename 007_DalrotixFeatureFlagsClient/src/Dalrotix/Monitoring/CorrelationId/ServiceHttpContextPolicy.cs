/*
 * Every outbound service request has a fixed set of correlation and identity headers stripped,
 * then is checked against the configured trusted destinations. Only a trusted request gets a
 * client activity, an X-Correlation-Id from the resolver and a traceparent; an untrusted one
 * leaves with none of these. Send and SendAsync share PrepareRequest and run the transport call
 * inside an OpenTelemetry suppression scope. They tag the status code or cancellation, then stop
 * the activity and restore the Activity.Current seen on entry.
 */
using System.Diagnostics;
using OpenTelemetry;

namespace Dalrotix.Monitoring.CorrelationId;

internal sealed class ServiceHttpContextPolicy
{
    public const string ActivitySourceName = "Dalrotix.ServiceHttp";
    private static readonly ActivitySource Source = new(ActivitySourceName);
    /// <summary>
    /// Set on each prepared request so IsTrustedRequest can read the decision later; a request that
    /// was never prepared reads as untrusted.
    /// </summary>
    private static readonly HttpRequestOptionsKey<bool> TrustedKey = new("Dalrotix.Context.Trusted");
    /// <summary>
    /// These are removed from both the request and content headers before any send, so no value
    /// supplied by the caller passes through. Trusted requests then carry only the ones the policy
    /// adds itself.
    /// </summary>
    private static readonly string[] PrivateHeaders =
    [
        "X-Correlation-Id", "X-Request-Id", "traceparent", "tracestate", "baggage", "Correlation-Context", "Request-Id",
        "user.id", "dalrotix.user.namespace", "dalrotix.principal.id", "dalrotix.principal.kind", "dalrotix.account.id",
        "dalrotix.tenant.id", "dalrotix.device.id", "desktop.session.id", "session.id", "dalrotix.request.id",
        "dalrotix.relay.installation.id", "dalrotix.connector.binding.id", "X-User-Id", "X-Dalrotix-User-Id",
        "X-Dalrotix-User-Namespace", "X-Tenant-Id", "X-Account-Id"
    ];

    private readonly Uri[] _destinations;
    // Optional resolver for the canonical request id. When supplied, every trusted outbound request carries it
    // as X-Correlation-Id and the request activity is tagged with it.
    internal const string RequestIdResolverKey = "Dalrotix.CanonicalRequestIdResolver";
    private readonly Func<string>? _requestIdResolver;

    internal ServiceHttpContextPolicy(SocketsHttpHandler transport, IEnumerable<Uri> trustedDestinations, Func<string>? requestIdResolver)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Invalid destinations are dropped silently: relative or non-http(s) URIs, or ones with
        // user info, a query, a fragment or a percent in the path. A null list leaves no
        // destination trusted.
        _destinations = (trustedDestinations ?? []).Where(IsValidDestination).ToArray();
        _requestIdResolver = requestIdResolver;
        // Captured service clients are single-hop: redirects are never followed.
        transport.AllowAutoRedirect = false;
        // Correlation is the policy's job, so the handler runs with no activity-headers propagator.
        transport.ActivityHeadersPropagator = null;
    }

    internal static bool IsTrustedRequest(HttpRequestMessage request)
        => request.Options.TryGetValue(TrustedKey, out var trusted) && trusted;

    private static bool IsValidDestination(Uri uri)
        => uri is { IsAbsoluteUri: true, Scheme: "http" or "https" } &&
            String.IsNullOrEmpty(uri.UserInfo) &&
            String.IsNullOrEmpty(uri.Query) && String.IsNullOrEmpty(uri.Fragment) && !uri.AbsolutePath.Contains('%');

    internal bool IsTrusted(Uri uri) => _destinations.Any(destination => IsTrustedDestination(destination, uri));

    /// <summary>
    /// The destination may not have a query, but the request may carry one. Scheme and IDN host
    /// compare case-insensitively and the port must match exactly. The path must equal the
    /// destination path or continue it after a slash: destination "/v1" trusts "/v1" and
    /// "/v1/flags" but not "/v10". Percent signs in the path are refused on both sides.
    /// </summary>
    internal static bool IsTrustedDestination(Uri destination, Uri uri)
        => IsValidDestination(destination) && IsValidDestinationWithoutQuery(uri) && !IsNoise(uri.AbsolutePath) &&
            String.Equals(destination.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase) &&
            String.Equals(destination.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
            destination.Port == uri.Port &&
            (uri.AbsolutePath == destination.AbsolutePath ||
                uri.AbsolutePath.StartsWith(destination.AbsolutePath.TrimEnd('/') + "/", StringComparison.Ordinal));

    private static bool IsValidDestinationWithoutQuery(Uri uri)
        => uri is { IsAbsoluteUri: true, Scheme: "http" or "https" } &&
            String.IsNullOrEmpty(uri.UserInfo) &&
            String.IsNullOrEmpty(uri.Fragment) && !uri.AbsolutePath.Contains('%');

    /// <summary>
    /// Health, metrics and telemetry-export paths are never trusted, whatever destination they fall
    /// under, so they get no correlation headers and start no activity.
    /// </summary>
    internal static bool IsNoise(string? path)
        => path is not null && (
            path.Equals("/health", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/health/", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/metrics", StringComparison.OrdinalIgnoreCase) ||
            path.Equals("/v1/logs", StringComparison.OrdinalIgnoreCase) || path.Equals("/v1/traces", StringComparison.OrdinalIgnoreCase) || path.Equals("/v1/metrics", StringComparison.OrdinalIgnoreCase));

    public static void RemoveCallerContext(HttpRequestMessage request)
    {
        foreach (var header in PrivateHeaders)
        {
            request.Headers.Remove(header);
            request.Content?.Headers.Remove(header);
        }
    }

    private Activity? PrepareRequest(HttpRequestMessage request)
    {
        // Stripping comes first so that the headers added below are the only ones of their kind
        // left on the request.
        RemoveCallerContext(request);
        var trusted = IsTrusted(request.RequestUri!);
        request.Options.Set(TrustedKey, trusted);
        // StartActivity can return null when nothing listens to the source, so a trusted request
        // may have no activity; the tags below are then skipped.
        var activity = trusted ? StartActivity() : null;
        if (trusted)
        {
            // A null id from the resolver adds no header.
            var requestId = _requestIdResolver?.Invoke();
            if (requestId is not null)
            {
                request.Headers.TryAddWithoutValidation("X-Correlation-Id", requestId);
                activity?.SetTag("dalrotix.request.id", requestId);
            }
            // When an activity was started it is now Activity.Current, so traceparent carries its
            // id. Otherwise it carries the caller's current W3C activity, and a non-W3C id adds
            // nothing.
            if (Activity.Current is { IdFormat: ActivityIdFormat.W3C } current && current.Id is { } id)
                request.Headers.TryAddWithoutValidation("traceparent", id);
        }
        return activity;
    }

    internal HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken, Func<HttpRequestMessage, CancellationToken, HttpResponseMessage> send)
    {
        // Captured before PrepareRequest because starting the activity replaces Activity.Current,
        // and the finally block must put the parent back.
        var parent = Activity.Current;
        var activity = PrepareRequest(request);
        // Keeps OpenTelemetry instrumentation from recording the inner send; the scope is disposed
        // before the activity is stopped.
        var suppression = SuppressInstrumentationScope.Begin();
        try
        {
            var response = send(request, cancellationToken);
            // Non-success status codes are only tagged here; they do not mark the activity as an
            // error.
            activity?.SetTag("http.response.status_code", (int)response.StatusCode);
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation through this caller's token is tagged; any other
            // OperationCanceledException propagates untagged.
            activity?.SetTag("outcome", "cancelled");
            throw;
        }
        catch (HttpRequestException)
        {
            // Only transport failures become Error.
            activity?.SetStatus(ActivityStatusCode.Error);
            throw;
        }
        finally
        {
            suppression.Dispose();
            StopActivity(activity, parent);
        }
    }

    internal async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send)
    {
        var parent = Activity.Current;
        var activity = PrepareRequest(request);
        var suppression = SuppressInstrumentationScope.Begin();
        try
        {
            var response = await send(request, cancellationToken).ConfigureAwait(false);
            activity?.SetTag("http.response.status_code", (int)response.StatusCode);
            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            activity?.SetTag("outcome", "cancelled");
            throw;
        }
        catch (HttpRequestException)
        {
            // As in Send, only HttpRequestException sets the Error status.
            activity?.SetStatus(ActivityStatusCode.Error);
            throw;
        }
        finally
        {
            suppression.Dispose();
            StopActivity(activity, parent);
        }
    }

    private static Activity? StartActivity()
    {
        var parent = Activity.Current;
        // If starting throws after Activity.Current has moved, that activity is stopped and the
        // parent restored, and the request continues without an activity.
        try { return Source.StartActivity("HTTP service", ActivityKind.Client); }
        catch (Exception) { if (!ReferenceEquals(Activity.Current, parent)) StopActivity(Activity.Current, parent); return null; }
    }

    /// <summary>
    /// Dispose errors are swallowed and Activity.Current is reset to the parent in every case, so a
    /// failed stop cannot leave the caller's context changed.
    /// </summary>
    private static void StopActivity(Activity? activity, Activity? parent) { try { activity?.Dispose(); } catch (Exception) { } finally { Activity.Current = parent; } }
}
