using Dalrotix.MCP.Desktop.Relay.Protocol;
using Serilog;
using Serilog.Context;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using OpenTelemetry;

namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// Keeps the desktop's single outbound WebSocket to the relay Worker and forwards each relayed MCP
/// request to the desktop's own loopback HTTP server.
///
/// Reconnect semantics:
/// <list type="bullet">
/// <item>On startup, reconnect indefinitely; back off progressively (1s → max 30s) on
/// failure.</item>
/// <item>A fresh <c>connectionTicket</c> is fetched before every connection attempt.</item>
/// <item>Relayed requests run concurrently up to <see cref="RelayLimits.ConcurrentDesktopRequests"/>;
/// a request beyond that bound is answered with 429. Responses can leave in a different order, so
/// frames are correlated by <c>id</c> — see <see cref="RelayProtocol"/>. Malformed JSON or a failing
/// request never tears the socket down.</item>
/// </list>
///
/// Loopback origin boundary: this desktop-side forwarding hop is itself an authorization boundary
/// and must not trust the relay alone. A relayed frame's path could point at another origin — an
/// absolute URL or a scheme-relative one — and a malicious or compromised relay would otherwise be
/// able to reach loopback services beyond this MCP server. So the final request URI is checked after
/// resolution and compared, in full, against <see cref="_loopback"/>: the loopback host, the same
/// scheme and the fixed dynamic port.
/// </summary>
public sealed class RelayClient : IDisposable
{
    private static readonly ActivitySource TraceSource = new("Dalrotix.ServiceHttp");
    private static readonly TimeSpan SocketCloseTimeout = TimeSpan.FromSeconds(5);
    internal TimeProvider RequestTimeProvider { get; init; } = TimeProvider.System;

    /// <summary>502 — the request never reached the loopback MCP server (auth rejected or unreachable).</summary>
    private const int BadGateway = 502;

    private static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan HealthySessionFloor = TimeSpan.FromSeconds(30);

    private const int ReceiveBufferBytes = 65536;
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly HashSet<string> TrustedRequestHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "X-Dalrotix-Relay",
        "X-Dalrotix-Client-IP",
        "X-Dalrotix-Gateway-Request-Id",
    };

    private readonly Uri _relayWebSocketBaseUrl;
    private readonly string _mcpHostSuffix;
    private readonly Func<CancellationToken, Task<RelayConnectionTicket>> _ticketProvider;
    private readonly Uri _loopback;
    private readonly Func<CancellationToken, Task<string?>> _loopbackBearerProvider;
    private readonly ILogger _logger;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _handlerSlots = new(RelayLimits.ConcurrentDesktopRequests, RelayLimits.ConcurrentDesktopRequests);
    private WebSocket? _liveSocket;
    private readonly HttpMessageInvoker _relayInvoker;

    /// <param name="relayWebSocketBaseUrl">The relay origin as a <c>wss://</c> (or <c>ws://</c> for tests) URL.</param>
    /// <param name="mcpHostSuffix">The dot-prefixed DNS suffix for the all-ports MCP listener.</param>
    /// <param name="ticketProvider">Fetches a fresh relay connection ticket when needed.</param>
    /// <param name="loopbackPort">The dynamic loopback port the MCP server is listening on.</param>
    public RelayClient(
        Uri relayWebSocketBaseUrl,
        string mcpHostSuffix,
        Func<CancellationToken, Task<RelayConnectionTicket>> ticketProvider,
        int loopbackPort,
        Func<CancellationToken, Task<string?>> loopbackBearerProvider,
        ILogger logger,
        HttpMessageHandler? loopbackHandler = null)
    {
        _relayWebSocketBaseUrl = relayWebSocketBaseUrl ?? throw new ArgumentNullException(nameof(relayWebSocketBaseUrl));
        _mcpHostSuffix = ValidateMcpHostSuffix(mcpHostSuffix);
        _ticketProvider = ticketProvider ?? throw new ArgumentNullException(nameof(ticketProvider));
        _loopback = new Uri($"http://127.0.0.1:{loopbackPort}");
        _loopbackBearerProvider = loopbackBearerProvider ?? throw new ArgumentNullException(nameof(loopbackBearerProvider));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<RelayClient>();

        var handler = loopbackHandler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            // The transport emits no trace headers of its own: the relay replay sets traceparent
            // explicitly on each forwarded request.
            ActivityHeadersPropagator = DistributedContextPropagator.CreateNoOutputPropagator(),
        };
        _relayInvoker = new HttpMessageInvoker(handler);
        _http = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// Builds the public host of this installation from its relay installation id and the MCP host suffix.
    /// </summary>
    internal static string BuildTrustedPublicHost(string relayInstallationId, string mcpHostSuffix)
        => ValidateTrustedPublicHost(relayInstallationId + mcpHostSuffix);

    /// <summary>
    /// Exposed for testing. A session that stayed up for at least <see cref="HealthySessionFloor"/>
    /// resets the delay to the initial backoff; otherwise the current backoff is kept.
    /// </summary>
    internal static TimeSpan BackoffAfterSession(
        TimeSpan currentBackoff,
        DateTimeOffset? lastConnected,
        DateTimeOffset now)
    {
        // Example: a session that connected 45s ago drops the backoff back to 1s; one that lasted
        // 10s keeps the current, possibly 30s, delay.
        if (lastConnected is { } success && now - success >= HealthySessionFloor)
        {
            return InitialBackoff;
        }

        return currentBackoff;
    }

    /// <summary>Runs the connect/serve/reconnect loop until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var backoff = InitialBackoff;
        var consecutiveFailures = 0;
        DateTimeOffset? lastConnected = null;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var connectionTicket = await _ticketProvider(ct).ConfigureAwait(false);
                if (connectionTicket is null || string.IsNullOrEmpty(connectionTicket.Token) || !RelayConnectionTicket.IsRelayInstallationId(connectionTicket.RelayInstallationId))
                {
                    // Not connected (e.g. transiently failed to mint) — back off and retry.
                    _logger.Warning("No relay token available; retrying in {BackoffSeconds}s", backoff.TotalSeconds);
                    consecutiveFailures++;
                    LogSustainedConnectionLoss(consecutiveFailures, lastConnected);
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                    // Doubling capped at 30s: 1, 2, 4, 8, 16, 30, 30 seconds.
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
                    continue;
                }

                var relayUri = new Uri(_relayWebSocketBaseUrl, "/agent?sub=" + connectionTicket.RelayInstallationId);
                var trustedPublicHost = BuildTrustedPublicHost(connectionTicket.RelayInstallationId, _mcpHostSuffix);
                using var ws = new ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", "Bearer " + connectionTicket.Token);
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                // A keep-alive ping left without a pong for this long aborts the socket, so a dead
                // tunnel is noticed and reconnected.
                ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(10);

                await ws.ConnectAsync(relayUri, _relayInvoker, ct).ConfigureAwait(false);
                // The failure count resets only after the socket actually connects, not when a
                // ticket is obtained.
                consecutiveFailures = 0;
                lastConnected = DateTimeOffset.UtcNow;
                _logger.Information("Connected to relay {RelayHost}", relayUri.Host);
                // Published for HasLiveSocket; volatile because that property may be read from
                // another thread.
                Volatile.Write(ref _liveSocket, ws);

                try
                {
                    await PumpUntilShutdownAsync(ws, trustedPublicHost, ct).ConfigureAwait(false);
                }
                finally
                {
                    // Cleared before the socket is disposed by the using declaration, so
                    // HasLiveSocket never reports a disposed socket.
                    Volatile.Write(ref _liveSocket, (WebSocket?)null);
                }

                // The session has ended; unless the caller cancelled, wait out the backoff before reconnecting.
                if (!ct.IsCancellationRequested)
                {
                    // The delay reset relies on lastConnected being this session's start, so a
                    // long healthy session reconnects after 1s.
                    backoff = BackoffAfterSession(backoff, lastConnected, DateTimeOffset.UtcNow);
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Relay connection failed; retrying in {BackoffSeconds}s", backoff.TotalSeconds);
                consecutiveFailures++;
                LogSustainedConnectionLoss(consecutiveFailures, lastConnected);
                try
                {
                    await Task.Delay(backoff, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled delay ends the loop without logging another failure.
                    break;
                }

                backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
            }
        }
    }

    /// <summary>
    /// Surfaces a machine that cannot reach its relay tunnel as an error in its log. The notice is
    /// written on the tenth consecutive failure and repeated every tenth failure after that, so the
    /// line that would explain an outage does not rotate away.
    /// </summary>
    private void LogSustainedConnectionLoss(int consecutiveFailures, DateTimeOffset? lastConnected)
    {
        // Fires on failures 10, 20, 30 and so on; failures 1 to 9 and 11 to 19 only produce the
        // warning.
        if (consecutiveFailures < 10 || consecutiveFailures % 10 != 0)
        {
            return;
        }

        var since = lastConnected is { } last
            ? $"{(DateTimeOffset.UtcNow - last).TotalSeconds:F0}s ago"
            : "never";
        _logger.Error(
            "Relay unreachable after {ConsecutiveFailures} consecutive connection failures; last successful connect {LastSuccessfulConnect}",
            consecutiveFailures,
            since);
    }
    private async Task PumpUntilShutdownAsync(WebSocket ws, string trustedPublicHost, CancellationToken ct)
    {
        using var pumpCancellation = new CancellationTokenSource();
        var pump = PumpAsync(ws, trustedPublicHost, pumpCancellation.Token);

        // Watch the caller's token separately from the pump: on shutdown, close the socket first
        // and then cancel the pump.
        var shutdownRequested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using (ct.Register(() => shutdownRequested.TrySetResult()).ConfigureAwait(false))
        {
            // WhenAny returns the pump task itself when the relay ended the session; any other
            // result means the caller asked for shutdown.
            if (!ReferenceEquals(await Task.WhenAny(pump, shutdownRequested.Task).ConfigureAwait(false), pump))
            {
                // The close is sent before the pump is cancelled, so the close frame leaves while
                // handlers may still hold the send lock with live tokens.
                await ShutdownSocketAsync(ws).ConfigureAwait(false);
                await pumpCancellation.CancelAsync().ConfigureAwait(false);
            }
        }

        try
        {
            await pump.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller shutdown; the socket is closed below.
        }

        // Also covers a pump that ended by itself or threw; ShutdownSocketAsync returns at once if
        // the socket is no longer open.
        await ShutdownSocketAsync(ws).ConfigureAwait(false);
    }

    /// <summary>
    /// Receives relayed-request frames off <paramref name="ws"/> and answers each, until the relay
    /// closes the socket or <paramref name="ct"/> is cancelled.
    ///
    /// This is the coordinator, not the workload: it decodes frames and acknowledges the relay's
    /// close, and nothing else. Each request runs on its own task, bounded by
    /// <see cref="RelayLimits.ConcurrentDesktopRequests"/>; all of them finish before this returns.
    /// </summary>
    internal async Task PumpAsync(WebSocket ws, string trustedPublicHost, CancellationToken ct)
    {
        var activeHandlers = new List<Task>();
        using var tunnelScope = LogContext.PushProperty("dalrotix.relay.connection.id", Guid.NewGuid().ToString("N"));
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var json = await ReceiveFullAsync(ws, ct).ConfigureAwait(false);
                if (json is null)
                {
                    break; // the socket was closed
                }

                // Keep the set bounded even when no new request is arriving: completed per-request
                // tasks are not an invitation to retain every historical task until the tunnel ends.
                activeHandlers.RemoveAll(task => task.IsCompleted);

                // A zero wait never queues: a request that finds no free slot is answered 429 at
                // once rather than waiting behind busy handlers.
                var admitted = await _handlerSlots.WaitAsync(TimeSpan.Zero, ct).ConfigureAwait(false);
                // Overloaded requests are also tracked so the final WhenAll waits for their 429
                // sends too.
                activeHandlers.Add(admitted
                    ? HandleWithSlotAsync(ws, json, trustedPublicHost, ct)
                    : HandleOverloadedAsync(ws, json, ct));
            }
        }
        finally
        {
            // Runs even when ReceiveFullAsync throws, so no handler is left sending on a socket
            // the caller is about to close.
            await Task.WhenAll(activeHandlers).ConfigureAwait(false);
        }

        if (!ct.IsCancellationRequested)
        {
            _logger.Information("Relay socket closed (status {CloseStatus} {CloseDescription})", ws.CloseStatus, ws.CloseStatusDescription);
        }
    }

    private async Task HandleWithSlotAsync(WebSocket ws, string json, string trustedPublicHost, CancellationToken ct)
    {
        try
        {
            await HandleAsync(ws, json, trustedPublicHost, ct).ConfigureAwait(false);
        }
        finally
        {
            _handlerSlots.Release();
        }
    }

    private async Task HandleOverloadedAsync(WebSocket ws, string json, CancellationToken ct)
    {
        ReqFrame? request;
        try
        {
            // Only a well-formed request with a valid id gets a 429; everything else is dropped
            // silently, as HandleAsync would drop it.
            if (TryParseRequest(json, out request) != RequestParseResult.Request)
            {
                return;
            }
        }
        catch (JsonException)
        {
            return;
        }

        // Non-null here because TryParseRequest returned Request.
        await SendResponseAsync(ws, ErrorResponse(request!.id, RelayStatusCodes.TooManyRequests), ct).ConfigureAwait(false);
    }

    private async Task HandleAsync(WebSocket ws, string json, string trustedPublicHost, CancellationToken ct)
    {
        ReqFrame? req = null;
        try
        {
            RequestParseResult parse;
            try
            {
                parse = TryParseRequest(json, out req);
            }
            catch (JsonException ex)
            {
                _logger.Warning(ex, "malformed relay frame dropped");
                return;
            }

            // A frame that is not a request (or is too broken to know whether it is one) is dropped
            // without touching the loopback server or the socket. A malformed request still owns its
            // frame id, so the relay receives an exact 400 instead of waiting for a timeout.
            if (parse is RequestParseResult.Ignore)
            {
                return;
            }

            ResFrame response = parse is RequestParseResult.Malformed
                ? ErrorResponse(req?.id, RelayStatusCodes.Malformed)
                : await ForwardToLoopbackAsync(req!, trustedPublicHost, ct).ConfigureAwait(false);

            await SendResponseAsync(ws, response, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown: the request is abandoned along with the socket.
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "relayed request failed for request {RequestId}", SafeRequestId(req?.id));
        }
    }

    /// <summary>Serializes and sends one response frame under the send lock.</summary>
    private async Task SendResponseAsync(WebSocket ws, ResFrame response, CancellationToken ct)
    {
        var outJson = JsonSerializer.Serialize(response);
        var outBytes = Encoding.UTF8.GetByteCount(outJson);
        // 24 MiB on the serialized text; a response over that closes the whole socket rather than
        // sending a frame the relay would refuse.
        if (outBytes > RelayLimits.WebSocketMessageBytes)
        {
            await CloseOutputAsync(
                ws,
                WebSocketCloseStatus.MessageTooBig,
                "response frame too large",
                ct).ConfigureAwait(false);
            return;
        }

        // WebSocket allows one send at a time; every response and close frame takes this lock
        // because handlers run concurrently.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(outJson), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best effort: the relay may have already gone away. The main loop's reconnect handles it.
            _logger.Warning(ex, "Failed to send response for request {RequestId}", SafeRequestId(response.id));
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Validates a relayed request in full, rebuilds an equivalent request against the per-run loopback
    /// server, and returns the response — or a synthesized error frame when the request is rejected
    /// or the desktop side cannot reach the server.
    /// </summary>
    internal async Task<ResFrame> ForwardToLoopbackAsync(ReqFrame req, string trustedPublicHost, CancellationToken ct)
    {
        if (!TryPrepareRequest(req, trustedPublicHost, out var message, out var error))
        {
            return error!;
        }

        // The relay vouches for a frame by naming this installation in its relay header; only a
        // vouched frame may supply the request id and the trace context.
        var relayInstallationId = req.headers?.FirstOrDefault(h => string.Equals(h.Key, "X-Dalrotix-Relay", StringComparison.OrdinalIgnoreCase)).Value;
        // Ordinal equality of installation id plus suffix against the host built for this
        // connection. A missing relay header concatenates to just the suffix, which can never
        // equal the full host, so the frame is treated as unvouched.
        var trustedBoundary = string.Equals(
            string.Concat(relayInstallationId, _mcpHostSuffix),
            trustedPublicHost,
            StringComparison.Ordinal);
        var candidateRequestId = trustedBoundary
            ? req.headers?.FirstOrDefault(h => string.Equals(h.Key, "X-Dalrotix-Gateway-Request-Id", StringComparison.OrdinalIgnoreCase)).Value
            : null;
        var requestId = RelayProtocol.IsValidRequestId(candidateRequestId)
            ? candidateRequestId!
            : Guid.NewGuid().ToString("N");
        var parentContext = trustedBoundary && RelayProtocol.TryReadFrameTraceContext(req, out var relayContext)
            ? relayContext
            : default;

        // Detach from the ambient activity so the replay span is parented only by the relay's
        // trace context, and restore it once the request is done.
        var previousActivity = Activity.Current;
        // Cleared before StartActivity so an ambient activity cannot become the parent when the
        // relay supplied no usable trace context; the finally block puts it back.
        Activity.Current = null;
        try
        {
            using var requestActivity = TraceSource.StartActivity("MCP relay replay", ActivityKind.Server, parentContext);
            // With no listener StartActivity returns null, yet a traceparent is still sent: the
            // relay's context when there is one, otherwise a fresh random trace and span id.
            var propagatedContext = requestActivity?.Context
                ?? (parentContext != default
                    ? parentContext
                    : new ActivityContext(ActivityTraceId.CreateRandom(), ActivitySpanId.CreateRandom(), ActivityTraceFlags.None));
            requestActivity?.SetTag("dalrotix.request.id", requestId);
            requestActivity?.SetTag("dalrotix.relay.frame.id", req.id);
            if (trustedBoundary)
            {
                requestActivity?.SetTag("dalrotix.relay.installation.id", relayInstallationId);
            }
            using var logRequestId = LogContext.PushProperty("dalrotix.request.id", requestId);
            using var logFrameId = LogContext.PushProperty("dalrotix.relay.frame.id", req.id);
            using var logInstallationId = LogContext.PushProperty("dalrotix.relay.installation.id", trustedBoundary ? relayInstallationId : null);

            message!.Headers.TryAddWithoutValidation("X-Correlation-Id", requestId);
            // Only the sampled bit of the flags is kept, formatted as two hex digits, so the
            // header reads 00 or 01 in its last field.
            message.Headers.TryAddWithoutValidation("traceparent", $"00-{propagatedContext.TraceId}-{propagatedContext.SpanId}-{(int)propagatedContext.TraceFlags & 1:x2}");
            if (propagatedContext.TraceState is not null)
            {
                message.Headers.TryAddWithoutValidation("tracestate", propagatedContext.TraceState);
            }
            // The loopback hop bypasses HttpClient instrumentation so no stray span appears beside
            // the relay replay span, which remains the desktop-side signal.
            using var instrumentationScope = SuppressInstrumentationScope.Begin();
            using var requestMessage = message;

            // Bound the whole replay — sending the body, receiving status and headers, and buffering
            // the response — and tie it to the caller's token too, so a replay does not outlive its
            // connection and keep consuming its concurrency slot.
            using var timeout = new CancellationTokenSource(RelayLimits.RequestTimeout, RequestTimeProvider);
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            // The linked token carries both the timeout and shutdown; the caller token is passed
            // separately so a timeout can be told apart from shutdown and answered with 504.
            var response = await SendToLoopbackAsync(requestMessage, req.id, cancellation.Token, ct).ConfigureAwait(false);
            requestActivity?.SetTag("http.response.status_code", response.status);
            _logger.Information("Replay completed with status {StatusCode}", response.status);
            return response;
        }
        finally
        {
            Activity.Current = previousActivity;
        }
    }

    /// <summary>
    /// Reads the response with a hard decoded body bound of 16 MiB and keeps only the allowlisted,
    /// bounded headers; anything beyond those bounds becomes a 502.
    /// </summary>
    private static async Task<ResFrame> BuildResponseAsync(HttpResponseMessage response, string requestId, CancellationToken ct)
    {
        const long MaxDecodedBodyBytes = RelayLimits.ResponseBodyBytes;

        // A declared length over the cap is refused before any body is read; a missing or false
        // length is still caught by the bounded read.
        if (response.Content.Headers.ContentLength is > MaxDecodedBodyBytes)
        {
            return ErrorResponse(requestId, BadGateway);
        }

        var headers = ReadAllowedResponseHeaders(response);
        if (!RelayProtocol.AreHeadersBounded(headers))
        {
            return ErrorResponse(requestId, BadGateway);
        }

        var body = await ReadBoundedResponseBodyAsync(response.Content, ct).ConfigureAwait(false);
        // Null means the streamed body crossed 16 MiB.
        if (body is null)
        {
            return ErrorResponse(requestId, BadGateway);
        }

        return new ResFrame
        {
            id = requestId,
            status = (int)response.StatusCode,
            headers = headers.Count > 0 ? headers : null,
            body = body.Length > 0 ? Convert.ToBase64String(body) : null,
        };
    }

    /// <summary>
    /// Builds a relative loopback request from a relay frame and validates the final resolved URI.
    /// The check is intentionally after resolution so scheme-relative and absolute frames cannot
    /// pass a substring test while selecting another authority.
    /// </summary>
    private bool TryPrepareRequest(ReqFrame req, string trustedPublicHost, out HttpRequestMessage? message, out ResFrame? error)
    {
        message = null;
        error = null;

        var requestId = SafeRequestId(req.id);
        // Any well-formed request with a valid id receives an exact answer instead of an ingress
        // timeout when relay metadata or method policy is rejected.
        if (!string.Equals(requestId, req.id, StringComparison.Ordinal))
        {
            // An id that does not survive sanitizing cannot be answered by that id; the error
            // frame carries the sanitized one.
            return FailPreparation(null, RelayStatusCodes.Malformed, out error);
        }

        if (!RelayProtocol.IsMcpMethod(req.method))
        {
            return FailPreparation(requestId, RelayStatusCodes.MethodNotAllowed, out error);
        }

        // Only the MCP endpoint may be reached.
        if (!RelayProtocol.IsMcpPathAndQuery(req.path))
        {
            // An over-long path is a 414, a wrong or missing path a 404.
            var status = req.path?.Length > RelayLimits.RequestTargetCharacters
                ? RelayStatusCodes.UriTooLong
                : RelayStatusCodes.NotFound;
            return FailPreparation(requestId, status, out error);
        }

        // Parsing, decoding, and resolution are per-request. A hostile detail is that request's 400/413,
        // not this shared socket's close.
        if (!RelayProtocol.AreFrameHeadersBounded(req) || !TryValidateRequestHeaders(req.headers))
        {
            return FailPreparation(requestId, RelayStatusCodes.Malformed, out error);
        }

        if (!TryDecodeBody(req.body, out var requestBody, out var failureStatus))
        {
            return FailPreparation(requestId, failureStatus, out error);
        }

        // The path is parsed as relative and then resolved against the loopback base, so a
        // scheme-relative or absolute path either fails to parse or lands on another authority;
        // the origin check below runs on the resolved URI for that reason.
        var target = new Uri(_loopback, new Uri(req.path!, UriKind.Relative));
        if (!IsSameLoopbackOrigin(target))
        {
            _logger.Error("rejected off-loopback target for request {RequestId}", requestId);
            return FailPreparation(requestId, RelayStatusCodes.NotFound, out error);
        }

        message = CreateRequestMessage(req, target, trustedPublicHost, requestBody);
        return true;
    }

    private bool IsSameLoopbackOrigin(Uri target) =>
        target.IsLoopback &&
        string.Equals(target.Scheme, _loopback.Scheme, StringComparison.Ordinal) &&
        string.Equals(target.Host, _loopback.Host, StringComparison.Ordinal) &&
        target.Port == _loopback.Port;

    private static HttpRequestMessage CreateRequestMessage(
        ReqFrame req,
        Uri target,
        string trustedPublicHost,
        byte[]? requestBody)
    {
        // The method is already restricted to MCP methods, so HttpMethod is built only from
        // accepted values.
        var message = new HttpRequestMessage(new HttpMethod(req.method), target);
        // The loopback server sees the public host of this installation, not 127.0.0.1.
        message.Headers.Host = trustedPublicHost;
        if (requestBody is not null)
        {
            message.Content = new ByteArrayContent(requestBody);
        }

        if (req.headers is null)
        {
            return message;
        }

        foreach (var (name, value) in req.headers)
        {
            if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // Content-Type belongs on content headers; a bodyless request gets empty content
                // just to carry it.
                message.Content ??= new ByteArrayContent([]);
                message.Content.Headers.TryAddWithoutValidation(name, value);
            }
            else
            {
                // Added without validation; TryValidateRequestHeaders has already rejected CR or
                // LF in values and control characters in names.
                message.Headers.TryAddWithoutValidation(name, value);
            }
        }

        return message;
    }

    private async Task<ResFrame> SendToLoopbackAsync(HttpRequestMessage message, string requestId, CancellationToken timeoutToken, CancellationToken callerToken)
    {
        try
        {
            // Fetched per request, so a bearer that changes is picked up on the next replay; its
            // fetch shares the replay deadline.
            var bearer = await _loopbackBearerProvider(timeoutToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(bearer))
            {
                _logger.Warning("no loopback bearer available for request {RequestId}", requestId);
                return ErrorResponse(requestId, BadGateway);
            }
            message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);

            // Headers-read completion lets the body be streamed under the 16 MiB cap instead of
            // buffered whole by HttpClient.
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeoutToken).ConfigureAwait(false);
            return await BuildResponseAsync(response, requestId, timeoutToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            _logger.Warning("loopback request timed out for request {RequestId}", requestId);
            return new ResFrame
            {
                id = requestId,
                status = RelayStatusCodes.Timeout,
                body = Convert.ToBase64String("Upstream desktop did not respond in time."u8),
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to forward request {RequestId} to loopback server", requestId);
            // The synthesized 502 carries no body; the log above holds the detail.
            return ErrorResponse(requestId, BadGateway);
        }
    }

    private static bool FailPreparation(string? requestId, int status, out ResFrame? error)
    {
        error = ErrorResponse(requestId, status);
        return false;
    }

    /// <summary>
    /// Receives frames off <paramref name="ws"/> until it has a complete text message. A close frame,
    /// a non-text or oversized message, or invalid UTF-8 returns null — the caller treats that as the
    /// end of the session.
    /// </summary>
    internal async Task<string?> ReceiveFullAsync(WebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[ReceiveBufferBytes];
        using var content = new MemoryStream();
        WebSocketMessageType? messageType = null;

        while (true)
        {
            // Each receive reads at most 64 KiB; longer messages arrive over several iterations.
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await CloseOutputAsync(ws, WebSocketCloseStatus.NormalClosure, "bye", ct).ConfigureAwait(false);
                return null;
            }

            // The first fragment fixes the message type; a later fragment of another type, or any
            // non-text message, closes the socket.
            messageType ??= result.MessageType;
            if (result.MessageType != messageType || messageType != WebSocketMessageType.Text)
            {
                await CloseOutputAsync(
                    ws,
                    WebSocketCloseStatus.PolicyViolation,
                    "text frames required",
                    ct).ConfigureAwait(false);
                return null;
            }

            // Checked before writing, so the buffer never grows past 24 MiB.
            if (content.Length + result.Count > RelayLimits.WebSocketMessageBytes)
            {
                await CloseOutputAsync(
                    ws,
                    WebSocketCloseStatus.MessageTooBig,
                    "message too large",
                    ct).ConfigureAwait(false);
                return null;
            }

            await content.WriteAsync(buffer.AsMemory(0, result.Count), ct).ConfigureAwait(false);

            if (result.EndOfMessage)
            {
                // An invalid UTF-8 sequence is a connection-level fault: any string scavenged out
                // would silently mangle a body. Close the socket like the other oversize/fragment
                // paths instead of forwarding the damage.
                try
                {
                    // Decoding runs only on the complete message, so a multi-byte character split
                    // across fragments is not misread as invalid.
                    return StrictUtf8.GetString(content.GetBuffer(), 0, checked((int)content.Length));
                }
                catch (DecoderFallbackException)
                {
                    break;
                }
            }
        }

        await CloseOutputAsync(
            ws,
            WebSocketCloseStatus.InvalidPayloadData,
            "invalid UTF-8",
            ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Parses one receive-loop frame's JSON without asserting anything about its shape: the
    /// payload arrives from the relay, so it is classified as a request, a malformed request
    /// or something to ignore.
    /// </summary>
    private static RequestParseResult TryParseRequest(string json, out ReqFrame? request)
    {
        // Parse errors, including depth beyond 8, throw JsonException, which callers treat as a
        // dropped frame.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            // Relay frames are shallow; deeply nested input is rejected early.
            MaxDepth = 8,
        });
        var root = document.RootElement;

        request = null;
        // Duplicate top-level keys make the frame ignored, so nothing depends on which duplicate
        // the parser would keep.
        if (root.ValueKind != JsonValueKind.Object || HasDuplicateProperties(root, StringComparer.Ordinal))
        {
            return RequestParseResult.Ignore;
        }

        if (!TryGetRequiredString(root, "t", out var type) || !string.Equals(type, "req", StringComparison.Ordinal))
        {
            return RequestParseResult.Ignore;
        }

        var hasValidId = TryGetRequiredString(root, "id", out var requestId)
            && string.Equals(SafeRequestId(requestId), requestId, StringComparison.Ordinal);
        // The request object is created before the id check so a caller always gets a non-null
        // request once the type is "req".
        request = new ReqFrame { id = hasValidId ? requestId! : "-" };
        if (!hasValidId)
        {
            // Without a valid id no answer could be correlated, so the frame is ignored rather
            // than answered 400.
            return RequestParseResult.Ignore;
        }

        if (!TryGetRequiredString(root, "method", out var method) ||
            !TryGetRequiredString(root, "path", out var path))
        {
            // From here on the id is valid, so failures become Malformed and receive an exact 400.
            return RequestParseResult.Malformed;
        }

        request.method = method;
        request.path = path;
        if (!TryReadHeaders(root, out var headers) || !TryReadBody(root, out var body))
        {
            return RequestParseResult.Malformed;
        }

        request.headers = headers;
        request.body = body;
        request.traceparent = root.TryGetProperty("traceparent", out var traceparent) && traceparent.ValueKind == JsonValueKind.String
            ? traceparent.GetString()
            : null;
        request.tracestate = root.TryGetProperty("tracestate", out var tracestate) && tracestate.ValueKind == JsonValueKind.String
            ? tracestate.GetString()
            : null;

        return RequestParseResult.Request;
    }

    /// <summary>Reads the exact frame header object; an absent header set remains legal.</summary>
    private static bool TryReadHeaders(JsonElement root, out IDictionary<string, string>? headers)
    {
        headers = null;
        if (!root.TryGetProperty("headers", out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // Header names are case-insensitive, so "Accept" and "accept" together count as duplicates
        // and make the frame malformed.
        if (element.ValueKind != JsonValueKind.Object || HasDuplicateProperties(element, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            result.Add(property.Name, property.Value.GetString()!);
        }

        headers = result;
        return true;
    }

    private static bool TryReadBody(JsonElement root, out string? body)
    {
        body = null;
        if (!root.TryGetProperty("body", out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        body = element.GetString();
        return true;
    }

    private static bool TryGetRequiredString(JsonElement element, string propertyName, out string? value)
    {
        value = null;
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = property.GetString();
        // A JSON string value never yields null here; the check only satisfies the nullable
        // contract.
        return value is not null;
    }

    private static bool HasDuplicateProperties(JsonElement element, StringComparer comparer)
    {
        var names = new HashSet<string>(comparer);
        foreach (var property in element.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Validates the entire header set before any one header can partially influence loopback.</summary>
    private static bool TryValidateRequestHeaders(IDictionary<string, string>? headers)
    {
        if (!RelayProtocol.AreHeadersBounded(headers))
        {
            return false;
        }

        if (headers is null)
        {
            return true;
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in headers)
        {
            // Each header must be allowlisted by RelayProtocol or be one of the relay's own
            // headers; anything else rejects the whole request.
            if (!names.Add(name) ||
                (!RelayProtocol.IsAllowedRequestHeader(name) && !TrustedRequestHeaders.Contains(name)) ||
                name.Any(char.IsControl) ||
                value.Any(character => character is '\n' or '\r'))
            {
                // Headers are later added without validation, so one bad header rejects only this
                // request, with no partial mutation and no shared-socket close.
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decodes the required-base64 body. The encoded length is bounded before anything is
    /// allocated, and the decoded length after.
    /// </summary>
    private static bool TryDecodeBody(string? encoded, out byte[]? body, out int status)
    {
        body = null;
        status = RelayStatusCodes.Malformed;
        if (encoded is null)
        {
            return true;
        }

        // 4 MiB of decoded body is at most 5,592,408 Base64 characters.
        const long maxEncodedBodyChars = ((RelayLimits.RequestBodyBytes + 2L) / 3L) * 4L;
        if (encoded.Length > maxEncodedBodyChars)
        {
            status = RelayStatusCodes.PayloadTooLarge;
            return false;
        }

        // Padding and alphabet are checked before the decoded buffer is allocated.
        if (encoded.Length % 4 != 0 || !HasValidBase64Shape(encoded))
        {
            return false;
        }

        // Three bytes per four characters is an upper bound; padding only lowers the bytes
        // written.
        var decodedCapacity = encoded.Length / 4 * 3;
        var decoded = new byte[decodedCapacity];
        if (!Convert.TryFromBase64String(encoded, decoded, out var bytesWritten))
        {
            return false;
        }

        // Padded encodings just under the character cap can still decode slightly past 4 MiB, so
        // the decoded size is checked again.
        if (bytesWritten > RelayLimits.RequestBodyBytes)
        {
            status = RelayStatusCodes.PayloadTooLarge;
            return false;
        }

        // Copied to an exact-length array because the buffer may be up to two bytes longer than
        // the data.
        body = decoded.AsSpan(0, bytesWritten).ToArray();
        return true;
    }

    /// <summary>
    /// The whole string must be ASCII Base64 followed only by permitted terminal padding — the
    /// canonical shape every conforming request body takes.
    /// </summary>
    private static bool HasValidBase64Shape(string value)
    {
        var paddingSeen = false;
        var paddingCount = 0;
        foreach (var character in value)
        {
            if (character == '=')
            {
                paddingSeen = true;
                paddingCount++;
                // At most two '=' are allowed, and only at the end; the length-multiple-of-4 check
                // covers their count relative to the data.
                if (paddingCount > 2)
                {
                    return false;
                }

                continue;
            }

            if (paddingSeen)
            {
                return false;
            }

            if (!char.IsAsciiLetterOrDigit(character) && character is not '+' and not '/')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Merges a response's headers and its content headers (<c>Content-Type</c>,
    /// <c>Content-Encoding</c>) into one allowlisted, bounded set. Unlisted headers are dropped —
    /// transport-framing headers because the relay reframes the response, the rest
    /// because they are not part of this contract.
    /// </summary>
    private static Dictionary<string, string> ReadAllowedResponseHeaders(HttpResponseMessage response)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Response and content headers are merged into one set; a name appearing in both is joined
        // with a comma.
        foreach (var (name, values) in response.Headers.Concat(response.Content.Headers))
        {
            if (RelayProtocol.ResponseHeaderAllowlist.Contains(name))
            {
                var value = string.Join(",", values);
                headers[name] = headers.TryGetValue(name, out var existing) ? existing + "," + value : value;
            }
        }

        return headers;
    }

    /// <summary>Reads the body without ever holding more than the strict 16 MiB cap.</summary>
    private static async Task<byte[]?> ReadBoundedResponseBodyAsync(HttpContent content, CancellationToken ct)
    {
        using var source = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[ReceiveBufferBytes];

        while (true)
        {
            var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0)
            {
                return body.ToArray();
            }

            if (body.Length + read > RelayLimits.ResponseBodyBytes)
            {
                return null;
            }

            await body.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
    }

    private static string ValidateMcpHostSuffix(string suffix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(suffix);
        // Rejecting ':' and '/' keeps a port or path from being smuggled into the Host header
        // built from this suffix.
        if (suffix[0] != '.' || suffix.Contains(':', StringComparison.Ordinal) || suffix.Contains('/', StringComparison.Ordinal) || suffix.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException("MCP host suffix must be a dot-prefixed DNS suffix without a port or path.", nameof(suffix));
        }

        return suffix.ToLowerInvariant();
    }

    private static string ValidateTrustedPublicHost(string host)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        // The host must round-trip through Uri unchanged on the default https port, so it cannot
        // carry userinfo, a port or a path.
        if (!Uri.TryCreate("https://" + host + "/", UriKind.Absolute, out var uri)
            || !string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)
            || uri.Port != 443
            || host.Contains(':', StringComparison.Ordinal)
            || host.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException("Trusted public host must be a valid DNS host without a port.", nameof(host));
        }

        // The IDN form is returned, so a Unicode host goes out in its ASCII-compatible form.
        return uri.IdnHost.ToLowerInvariant();
    }

    /// <summary>
    /// Synthesized error frame: a status and no body, so not one byte of desktop-internal state
    /// travels through the relay. Logging carries the diagnostic detail.
    /// </summary>
    private static ResFrame ErrorResponse(string? requestId, int status)
    {
        return new ResFrame
        {
            id = SafeRequestId(requestId),
            status = status,
            body = null,
        };
    }

    private static string SafeRequestId(string? requestId) =>
        RelayProtocol.SanitizeRequestId(requestId);

    /// <summary>Whether this client holds a socket that has not closed of its own accord.</summary>
    internal bool HasLiveSocket
    {
        get
        {
            var ws = Volatile.Read(ref _liveSocket);
            // CloseReceived still counts as live, since a close reply can still be sent on it.
            return ws is not null && ws.State is WebSocketState.Open or WebSocketState.CloseReceived;
        }
    }

    private async Task ShutdownSocketAsync(WebSocket ws)
    {
        // The caller's token may already be cancelled here, so a still-open socket gets a short
        // independent deadline to send its close.
        if (ws.State is not WebSocketState.Open and not WebSocketState.CloseReceived)
        {
            return;
        }

        // Five seconds, independent of the possibly cancelled caller token, so a stalled peer
        // cannot hold shutdown open.
        using var closeCancellation = new CancellationTokenSource(SocketCloseTimeout);
        try
        {
            await CloseOutputAsync(
                ws,
                WebSocketCloseStatus.NormalClosure,
                "relay session ended",
                closeCancellation.Token).ConfigureAwait(false);
            _logger.Information("Relay socket closed before the session ended");
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Relay socket did not close cleanly; abandoning it");
        }
    }

    /// <summary>
    /// Sends a close frame under the send lock, if the socket can still send one.
    /// </summary>
    private async Task CloseOutputAsync(
        WebSocket ws,
        WebSocketCloseStatus status,
        string description,
        CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked under the lock, so two concurrent closers send at most one close frame.
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await ws.CloseOutputAsync(status, description, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        _relayInvoker.Dispose();
        _http.Dispose();
        _sendLock.Dispose();
        _handlerSlots.Dispose();
    }

    private enum RequestParseResult
    {
        Ignore,
        Malformed,
        Request,
    }
}
