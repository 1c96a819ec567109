namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Base configuration options for Redis-based storage implementations
/// </summary>
public abstract class BaseRedisOptions
{
    /// <summary>
    /// Redis server hostname
    /// </summary>
    public string Host { get; set; } = "localhost";

    /// <summary>
    /// Redis server port
    /// </summary>
    public int Port { get; set; } = 6379;

    /// <summary>
    /// Redis authentication password
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Redis database number
    /// </summary>
    public long Database { get; set; } = 0;

    /// <summary>
    /// Connection timeout in milliseconds
    /// </summary>
    public int ConnectTimeout { get; set; } = 5000;

    /// <summary>
    /// Operation timeout in milliseconds
    /// </summary>
    public int SyncTimeout { get; set; } = 10000;

    /// <summary>
    /// Whether to abort on connection failure
    /// </summary>
    public bool AbortOnConnectFail { get; set; } = false;

    /// <summary>
    /// Connection retry count
    /// </summary>
    public int ConnectRetry { get; set; } = 10;

    /// <summary>
    /// Keep-alive ping interval in seconds
    /// </summary>
    public int KeepAlive { get; set; } = 60;

    /// <summary>
    /// Whether to allow admin operations
    /// </summary>
    public bool AllowAdmin { get; set; } = true;

    /// <summary>
    /// Whether to log operation timing for performance monitoring
    /// </summary>
    public bool LogTimeTaken { get; set; } = false;

    /// <summary>
    /// Interval in seconds to refresh cached count from Redis
    /// </summary>
    public int CountCacheRefreshIntervalSeconds { get; set; } = 5;

    /// <summary>
    /// Redis key expiration time in days
    /// Data will auto-delete if no operations occur for this duration
    /// Set to 0 to disable expiration
    /// </summary>
    public int DataExpirationDays { get; set; } = 14;

    /// <summary>
    /// Whether to refresh TTL on successful read operations
    /// Keeps actively-queried data alive
    /// </summary>
    public bool ExtendTtlOnAccess { get; set; } = true;

    /// <summary>
    /// Interval in hours to automatically refresh TTL (even if no operations)
    /// Prevents long-running crawls from losing data
    /// Set to 0 to disable automatic refresh
    /// </summary>
    public int TtlRefreshIntervalHours { get; set; } = 1;
}
