/*
 * Runs a loopback TCP listener on a port chosen by the OS and hands each accepted connection to
 * ProxyConnection.HandleAsync, along with the current upstream options. StartAsync and StopAsync
 * are serialized by _lifecycleLock. StartAsync binds the listener and launches a background accept
 * loop wrapped in a retry-with-backoff supervisor. Each accepted client runs as its own task that
 * is not awaited and is tracked by an interlocked counter, which StopAsync polls while it drains.
 * UpdateOptions swaps the volatile options reference, so connections accepted afterwards pick up
 * the new upstream without a restart.
 */
using System.Net;
using System.Net.Sockets;
using Serilog;

namespace Dalrotix.Proxy;

/// <summary>
/// An upstream HTTP proxy server that listens on a random loopback port and forwards
/// all connections to a configured upstream proxy endpoint. Implements transparent tunneling
/// for HTTPS traffic.
/// </summary>
public sealed class ProxyServer : IProxyServer
{
    private const bool DiagnosticLogging = true;
    private const int MaxRetries = 5;
    private readonly ILogger _logger;

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    /// <summary>
    /// Volatile so that an UpdateOptions call on one thread is seen by the accept loop's next read
    /// in HandleClientAsync; each connection gets the reference as it stood when its handler was
    /// called.
    /// </summary>
    private volatile ProxyServerOptions? _options;
    private int _disposed;
    /// <summary>
    /// Changed only through Interlocked in HandleClientAsync and read through Volatile.Read,
    /// because many handler tasks update it concurrently.
    /// </summary>
    private int _activeConnections;

    /// <inheritdoc />
    public int Port { get; private set; }

    /// <inheritdoc />
    public bool IsRunning { get; private set; }

    /// <inheritdoc />
    public int ActiveConnectionCount => Volatile.Read(ref _activeConnections);

    /// <summary>
    /// A count of one makes StartAsync and StopAsync mutually exclusive, so a stop cannot
    /// interleave with a half-finished start.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="ProxyServer"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public ProxyServer(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<ProxyServer>();
    }

    /// <inheritdoc />
    public async Task StartAsync(ProxyServerOptions options, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before the lock is taken, so bad options throw without touching any
        // server state.
        ValidateOptions(options);

        await _lifecycleLock.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed == 1, nameof(ProxyServer));

            if (IsRunning)
            {
                throw new InvalidOperationException("Proxy server is already running.");
            }

            _options = options;

            // Linked to the caller's token, so cancelling the token passed to StartAsync after it
            // returns still shuts down the accept loop and all handlers.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Port 0 lets the OS choose a free ephemeral port; the real port is read back from
            // LocalEndpoint just below.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();

            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            IsRunning = true;

            _logger.Information(
                "Listening on 127.0.0.1:{Port}, upstream={Host}:{UpstreamPort}",
                Port,
                options.UpstreamHost,
                options.UpstreamPort);

            // CancellationToken.None keeps Task.Run from skipping the loop if the token is already
            // cancelled; the loop itself checks _cts.Token on each pass.
            _acceptLoop = Task.Run(() => AcceptLoopWithRecoveryAsync(_cts.Token), CancellationToken.None);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken ct = default)
    {
        await _lifecycleLock.WaitAsync(ct);
        try
        {
            if (!IsRunning)
            {
                return;
            }

            _logger.Information("Stopping proxy server on port {Port}", Port);
            // Cleared before cancelling, so a concurrent UpdateOptions call is rejected from this
            // point onward.
            IsRunning = false;

            try
            {
                _cts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed — nothing to do.
            }

            // Stopping the listener makes a pending AcceptTcpClientAsync fail, which the accept
            // loop treats as an exit.
            _listener?.Stop();

            if (_acceptLoop is not null)
            {
                var delayTask = Task.Delay(TimeSpan.FromSeconds(5), CancellationToken.None);
                // Waits at most 5 seconds for the accept loop; if it is still running, shutdown
                // continues anyway.
                await Task.WhenAny(_acceptLoop, delayTask);
            }

            // Drain phase: it checks the active-connection count every 100 ms for up to 5 more
            // seconds. A full stop can therefore take about 10 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (ActiveConnectionCount > 0 && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100, CancellationToken.None);
            }

            if (ActiveConnectionCount > 0)
            {
                _logger.Warning("{Count} connections still active after timeout", ActiveConnectionCount);
            }

            _logger.Information("Proxy server stopped");
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <inheritdoc />
    public void UpdateOptions(ProxyServerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);

        // This check is not under _lifecycleLock, so it can race with StopAsync; the swap below is
        // a single reference write.
        if (!IsRunning)
        {
            throw new InvalidOperationException("Cannot update options when the proxy server is not running.");
        }

        _options = options;

        _logger.Information(
            "Upstream updated to {Host}:{Port}",
            options.UpstreamHost,
            options.UpstreamPort);
    }

    /// <summary>
    /// Wraps <see cref="AcceptLoopAsync"/> with a bounded retry loop. If the accept loop
    /// crashes with a non-cancellation exception, the listener is re-bound on the same port
    /// and the loop is restarted (up to <see cref="MaxRetries"/> times).
    /// </summary>
    /// <param name="ct">Cancellation token used to signal retry shutdown.</param>
    private async Task AcceptLoopWithRecoveryAsync(CancellationToken ct)
    {
        var retryCount = 0;

        // Makes at most MaxRetries runs of AcceptLoopAsync. A normal return from it, which happens
        // only on cancellation or listener shutdown, breaks out at once.
        while (!ct.IsCancellationRequested && retryCount < MaxRetries)
        {
            try
            {
                await AcceptLoopAsync(ct);
                break;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                retryCount++;

                if (retryCount >= MaxRetries)
                {
                    _logger.Error(
                        ex,
                        "Accept loop crashed and exceeded max retries, giving up (attempt {Attempt}/{MaxRetries})",
                        retryCount,
                        MaxRetries);
                    IsRunning = false;
                    break;
                }

                _logger.Warning(
                    ex,
                    "Accept loop crashed, retrying (attempt {Attempt}/{MaxRetries})",
                    retryCount,
                    MaxRetries);

                // Backoff doubles each time: after crashes 1 to 4 it waits 2, 4, 8 and then 16
                // seconds, 30 seconds in total before the fifth crash gives up. Cancellation
                // during the wait throws from this catch block and ends the task as cancelled.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Pow(2, retryCount)),
                    ct);

                try
                {
                    _listener?.Stop();
                    // It rebinds to the same Port rather than 0, so the port already reported to
                    // callers stays valid.
                    _listener = new TcpListener(IPAddress.Loopback, Port);
                    _listener.Start();
                    _logger.Information("Listener re-bound on port {Port}", Port);
                }
                catch (Exception rebindEx) when (!ct.IsCancellationRequested)
                {
                    _logger.Warning(
                        rebindEx,
                        "Failed to re-bind listener on port {Port}",
                        Port);
                }
            }
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        _logger.Information("Accept loop started");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    // All three catches below end the loop quietly. They cover a cancelled token,
                    // a socket error after cancellation, and a listener that StopAsync or Dispose
                    // has already disposed.
                    client = await _listener!.AcceptTcpClientAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                _logger.Debug("Accepted client connection from {ClientEndPoint}", client.Client.RemoteEndPoint);

                // Not awaited, so the loop can accept the next client at once. HandleClientAsync
                // does its own error handling and counting.
                HandleClientAsync(client, ct);
            }
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Once cancellation is requested, any exception is swallowed here and the loop exits
            // normally with the log line below.
            throw; // Re-throw non-cancellation exceptions so the retry wrapper can handle them.
        }

        _logger.Information("Accept loop exited");
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        // Incremented first, with the decrement in finally, so every started handler changes the
        // count by net zero whatever happens.
        Interlocked.Increment(ref _activeConnections);
        // Captured before the client is disposed so the endpoint is still available for the log
        // lines in catch.
        var clientEndPoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        try
        {
            using (client)
            {
                _logger.Debug("Handling client {ClientEndPoint}", clientEndPoint);
                await ProxyConnection.HandleAsync(client, _options!, _logger, ct);
                _logger.Debug("Finished handling client {ClientEndPoint}", clientEndPoint);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.Warning(ex, "Error handling client connection from {ClientEndPoint}", clientEndPoint);
        }
        finally
        {
            Interlocked.Decrement(ref _activeConnections);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Interlocked.Exchange makes Dispose idempotent: only the first caller sees 0 and runs the
        // teardown.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Unlike StopAsync, this does not wait for the accept loop or for active connections to
        // drain.
        _cts?.Cancel();
        _listener?.Stop();
        _cts?.Dispose();
        _lifecycleLock.Dispose();
    }

    /// <summary>
    /// Validates proxy server startup options.
    /// </summary>
    /// <param name="options">The options to validate.</param>
    /// <exception cref="ArgumentException">The upstream host is invalid.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The upstream port is out of range.</exception>
    private static void ValidateOptions(ProxyServerOptions options)
    {
        // Null and empty hosts are rejected here; a whitespace-only host passes this check.
        if (string.IsNullOrEmpty(options.UpstreamHost))
        {
            throw new ArgumentException("UpstreamHost must not be empty.", nameof(options));
        }

        // Together with the next check, this limits the port to 1 through 65535; 0 is rejected
        // because an upstream needs a concrete port.
        if (options.UpstreamPort <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "UpstreamPort must be greater than zero.");
        }

        if (options.UpstreamPort > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "UpstreamPort must not exceed 65535.");
        }
    }
}
