using System;
using Polly.Retry;
using Polly;
using Serilog;
using StackExchange.Redis;

namespace Dalrotix.Core.Caching;

public static class RedisUtilities
{
    /// <summary>
    /// Delays are clamped to 5..120 s. With 2^n, attempts 1 and 2 (2 s, 4 s) become 5 s, attempt 3
    /// is 8 s, and attempt 7 onward (128 s and up) is capped at 120 s.
    /// </summary>
    private const int MinimumRetryDelaySeconds = 5;
    private const int MaximumRetryDelaySeconds = 120;

    /// <summary>
    /// Gets a retry policy for Redis operations that handles common Redis connection errors.
    /// </summary>
    /// <param name="retryAttempts">Number of retry attempts.</param>
    /// <param name="cacheName">Name of the cache for logging purposes.</param>
    /// <param name="logger">Logger for logging retry attempts.</param>
    /// <returns>A configured <see cref="RetryPolicy"/>.</returns>
    public static RetryPolicy GetRetryPolicy(int retryAttempts, string cacheName, ILogger logger)
    {
        // Only connection failures, timeouts and the server's LOADING reply are retried. Other
        // server errors, such as wrong type or auth, fail at once.
        return Policy
            .Handle<RedisConnectionException>()
            .Or<RedisTimeoutException>()
            .Or<TimeoutException>()
            .Or<RedisServerException>(ex => IsRedisLoadingError(ex))
            .WaitAndRetry(
                retryAttempts,
                (retryAttempt) => CalculateRetryDelay(retryAttempt),
                (exception, timeSpan, retryCount, context) =>
                {
                    // The LOADING case is logged at Information level because it is an expected
                    // state during startup, not a fault.
                    if (exception is RedisServerException redisServerException && IsRedisLoadingError(redisServerException))
                    {
                        logger.Information("{CacheName}: Redis is loading dataset into memory. Retry attempt {RetryCount} after {TimeSpan}ms",
                            cacheName, retryCount, timeSpan.TotalMilliseconds);
                    }
                    else
                    {
                        logger.Warning(exception, "{CacheName}: Redis operation failed. Retry attempt {RetryCount} after {TimeSpan}ms",
                            cacheName, retryCount, timeSpan.TotalMilliseconds);
                    }
                });
    }

    /// <summary>
    /// Gets an async retry policy for Redis operations that handles common Redis connection errors.
    /// </summary>
    /// <param name="retryAttempts">Number of retry attempts.</param>
    /// <param name="cacheName">Name of the cache for logging purposes.</param>
    /// <param name="logger">Logger for logging retry attempts.</param>
    /// <returns>A configured <see cref="AsyncRetryPolicy"/>.</returns>
    public static AsyncRetryPolicy GetAsyncRetryPolicy(int retryAttempts, string cacheName, ILogger logger)
    {
        // Same handling and delays as GetRetryPolicy, but for awaited operations.
        return Policy
            .Handle<RedisConnectionException>()
            .Or<RedisTimeoutException>()
            .Or<TimeoutException>()
            .Or<RedisServerException>(ex => IsRedisLoadingError(ex))
            .WaitAndRetryAsync(
                retryAttempts,
                (retryAttempt) => CalculateRetryDelay(retryAttempt),
                (exception, timeSpan, retryCount, context) =>
                {
                    if (exception is RedisServerException redisServerException && IsRedisLoadingError(redisServerException))
                    {
                        logger.Information("{CacheName}: Redis is loading dataset into memory. Retry attempt {RetryCount} after {TimeSpan}ms",
                            cacheName, retryCount, timeSpan.TotalMilliseconds);
                    }
                    else
                    {
                        logger.Warning(exception, "{CacheName}: Redis operation failed. Retry attempt {RetryCount} after {TimeSpan}ms",
                            cacheName, retryCount, timeSpan.TotalMilliseconds);
                    }
                });
    }

    /// <summary>
    /// Checks if the Redis server exception is related to the server loading data into memory.
    /// </summary>
    /// <param name="exception">The Redis server exception to check.</param>
    /// <returns>True if the server is loading data; otherwise, false.</returns>
    private static bool IsRedisLoadingError(RedisServerException exception)
    {
        // Matches on message text. A server that words the LOADING reply differently is not
        // retried.
        return exception.Message.Contains("LOADING Redis is loading the dataset in memory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Calculates the retry delay using an exponential backoff of 2^retryAttempt,
    /// but bounded between [MinimumRetryDelaySeconds, MaximumRetryDelaySeconds].
    /// </summary>
    private static TimeSpan CalculateRetryDelay(int retryAttempt)
    {
        // The retry number starts at 1, so the smallest raw value is 2 s, which the minimum then
        // raises.
        var seconds = Math.Pow(2, retryAttempt);
        var cappedSeconds = Math.Min(Math.Max(MinimumRetryDelaySeconds, seconds), MaximumRetryDelaySeconds);
    
        return TimeSpan.FromSeconds(cappedSeconds);
    }
}
