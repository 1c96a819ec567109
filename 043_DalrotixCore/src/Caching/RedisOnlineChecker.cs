using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using StackExchange.Redis;

namespace Dalrotix.Core.Caching;

/// <summary>
/// Utility for monitoring Redis server status, particularly checking if it's loading data into memory
/// during startup and waiting for it to become ready before proceeding.
/// </summary>
public class RedisOnlineChecker
{
    private readonly ILogger _logger;
    private readonly string _host;
    private readonly int _port;
    private readonly string? _password;
    private readonly int _connectTimeout;
    private readonly int _maxRetries;
    private readonly TimeSpan _retryDelay;

    /// <summary>
    /// Initializes a new instance of the <see cref="RedisOnlineChecker"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="host">The Redis server host.</param>
    /// <param name="port">The Redis server port.</param>
    /// <param name="password">The Redis server password, if required.</param>
    /// <param name="connectTimeout">Connection timeout in milliseconds.</param>
    /// <param name="maxRetries">Maximum number of retry attempts when checking Redis status.</param>
    /// <param name="retryDelay">Delay between retry attempts. Defaults to 2 seconds.</param>
    public RedisOnlineChecker(
        ILogger logger,
        string host,
        int port,
        string? password = null,
        int connectTimeout = 5000,
        int maxRetries = 30,
        TimeSpan? retryDelay = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _port = port;
        _password = password;
        _connectTimeout = connectTimeout;
        _maxRetries = maxRetries;
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Checks if Redis is online and ready to accept commands (not loading data from disk).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if Redis is online and ready; otherwise, false.</returns>
    public async Task<bool> IsRedisOnlineAsync(CancellationToken cancellationToken = default)
    {
        // Each attempt opens a fresh connection, so a server that is down and one that is still
        // loading are both retried. A maxRetries of zero or less skips the loop and returns false
        // at once.
        for (int attempt = 1; attempt <= _maxRetries; attempt++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Information("[RedisOnlineChecker.IsRedisOnlineAsync] [RedisOnlineChecker] Check cancelled by user");
                return false;
            }

            try
            {
                // Returns false only while INFO reports loading:1. Connect and INFO errors surface
                // as exceptions and land in the general catch below.
                var isReady = await CheckRedisStatusAsync(cancellationToken);
                if (isReady)
                {
                    _logger.Information("[RedisOnlineChecker.IsRedisOnlineAsync] [RedisOnlineChecker] Redis is online and ready at {Host}:{Port}", _host, _port);
                    return true;
                }

                _logger.Warning("[RedisOnlineChecker] [RedisOnlineChecker] [RedisOnlineChecker] Redis is still loading data at {Host}:{Port}. Waiting {DelaySeconds}s before retry...", _host, _port, _retryDelay.TotalSeconds);
                // Passing the token here means a timeout during the wait throws
                // OperationCanceledException. That is caught below and turned into false instead
                // of escaping.
                await Task.Delay(_retryDelay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Information("[RedisOnlineChecker] [RedisOnlineChecker] [RedisOnlineChecker] Check cancelled by user");
                return false;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[RedisOnlineChecker] [RedisOnlineChecker] Attempt {Attempt}/{MaxRetries} failed: {Message}", attempt, _maxRetries, ex.Message);

                // There is no delay after the last failed attempt, so the final error is logged
                // without an extra wait.
                if (attempt < _maxRetries)
                {
                    // This delay sits inside the catch block, so a cancellation during it is not
                    // caught by the sibling handler above. It propagates to the caller, and
                    // WaitForRedisOnlineAsync catches it.
                    await Task.Delay(_retryDelay, cancellationToken);
                }
            }
        }

        _logger.Error("[RedisOnlineChecker] [RedisOnlineChecker] [RedisOnlineChecker] Redis did not become ready after {MaxRetries} attempts at {Host}:{Port}", _maxRetries, _host, _port);
        return false;
    }

    /// <summary>
    /// Checks the current status of Redis, specifically the loading state.
    /// </summary>
    private async Task<bool> CheckRedisStatusAsync(CancellationToken cancellationToken)
    {
        // AbortOnConnectFail = false lets ConnectAsync return a disconnected multiplexer instead
        // of throwing, which is why IsConnected is checked next. AllowAdmin is required for the
        // INFO command.
        var options = new ConfigurationOptions
        {
            EndPoints = { { _host, _port } },
            ConnectTimeout = _connectTimeout,
            SyncTimeout = _connectTimeout,
            AbortOnConnectFail = false,
            ConnectRetry = 1,
            AllowAdmin = true
        };

        if (!string.IsNullOrEmpty(_password))
        {
            options.Password = _password;
        }

        // The multiplexer is disposed after every probe. A long wait therefore opens up to
        // maxRetries short-lived connections.
        using var connection = await ConnectionMultiplexer.ConnectAsync(options);

        if (!connection.IsConnected)
        {
            return false;
        }

        var server = connection.GetServer(_host, _port);

        var info = await server.InfoAsync("persistence");

        foreach (var section in info)
        {
            foreach (var pair in section)
            {
                // The first "loading" field decides the result. A value of "1" means the dataset
                // is still being read from disk, and any other value counts as ready.
                if (pair.Key.Equals("loading", StringComparison.OrdinalIgnoreCase))
                {
                    if (pair.Value == "1")
                    {
                        return false;
                    }

                    return true;
                }
            }
        }

        // If INFO carries no "loading" field, the server is treated as ready.
        return true;
    }

    /// <summary>
    /// Waits for Redis to become available and ready before proceeding.
    /// </summary>
    /// <param name="timeout">Maximum time to wait for Redis to become ready.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if Redis became ready within the timeout; otherwise, false.</returns>
    public async Task<bool> WaitForRedisOnlineAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Linking to the caller's token keeps outside cancellation working while adding the
        // timeout. The catch below uses the original token to tell the two apart.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        timeoutCts.CancelAfter(timeout);

        try
        {
            _logger.Information("[RedisOnlineChecker.WaitForRedisOnlineAsync] [RedisOnlineChecker] Waiting for Redis to become ready (timeout: {TimeoutSeconds}s)...", timeout.TotalSeconds);

            var isReady = await IsRedisOnlineAsync(timeoutCts.Token);
            
            if (isReady)
            {
                _logger.Information("[RedisOnlineChecker.WaitForRedisOnlineAsync] [RedisOnlineChecker] Redis is ready");
            }
            else
            {
                _logger.Error("[RedisOnlineChecker.WaitForRedisOnlineAsync] [RedisOnlineChecker] Redis did not become ready within timeout of {TimeoutSeconds}s", timeout.TotalSeconds);
            }
            
            return isReady;
        }
        catch (OperationCanceledException)
        {
            // Only the caller's own token is checked here. Any other cancellation is reported as
            // the timeout expiring.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Information("[RedisOnlineChecker.WaitForRedisOnlineAsync] [RedisOnlineChecker] Wait cancelled by user");
            }
            else
            {
                _logger.Error("[RedisOnlineChecker.WaitForRedisOnlineAsync] [RedisOnlineChecker] Timeout waiting for Redis to become ready after {TimeoutSeconds}s", timeout.TotalSeconds);
            }
            
            return false;
        }
    }
}
