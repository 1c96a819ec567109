/*
 * A bag of tunable settings for retries, timeouts, connection pooling, keep-alive pings, redirects
 * and cookie limits, plus four named presets. Each preset getter builds a fresh instance, so a
 * caller can change the object it gets without affecting later callers. A preset sets only some
 * properties, and every other property keeps the default from its initializer.
 */
using System;

namespace Dalrotix.Core.Http
{
    public sealed class HttpRequestBuilderOptions
    {
        /// <summary>
        /// Returns a new instance with every initializer default, e.g. MaxConcurrentConnections of
        /// 32 and MaxConnectionsPerServer of 16 on an 8-core machine.
        /// </summary>
        public static HttpRequestBuilderOptions Default => new();

        /// <summary>
        /// Scales connection limits down from the processor count. On an 8-core machine this gives
        /// 16 concurrent connections and 4 per server. Math.Max keeps the per-server limit at 1 or
        /// more, since on one core the integer division 1 / 2 is 0.
        /// </summary>
        public static HttpRequestBuilderOptions Conservative => new()
        {
            MaxRetryAttempts = 2,
            BaseRetryDelay = TimeSpan.FromSeconds(1),
            MaxRetryDelay = TimeSpan.FromSeconds(10),
            MaxConcurrentConnections = Environment.ProcessorCount * 2,
            MaxConnectionsPerServer = Math.Max(1, Environment.ProcessorCount / 2),
            RequestTimeout = TimeSpan.FromSeconds(45),
            DnsRefreshInterval = TimeSpan.FromMinutes(5),
            KeepAlivePingDelay = TimeSpan.FromMinutes(2)
        };

        /// <summary>
        /// Retries more often, starting sooner (200 ms), and allows much larger pools. On 8 cores
        /// this gives 64 concurrent connections and 32 per server.
        /// </summary>
        public static HttpRequestBuilderOptions Aggressive => new()
        {
            MaxRetryAttempts = 5,
            BaseRetryDelay = TimeSpan.FromMilliseconds(200),
            MaxRetryDelay = TimeSpan.FromSeconds(60),
            MaxConcurrentConnections = Environment.ProcessorCount * 8,
            MaxConnectionsPerServer = Environment.ProcessorCount * 4,
            RequestTimeout = TimeSpan.FromSeconds(20),
            DnsRefreshInterval = TimeSpan.FromMinutes(15),
            KeepAlivePingDelay = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Makes a single retry with short delays and a 10-second request timeout. It also lowers
        /// DefaultTimeout from 100 to 30 seconds. DnsRefreshInterval is not set here, so it stays
        /// at 10 minutes.
        /// </summary>
        public static HttpRequestBuilderOptions UserFacing => new()
        {
            MaxRetryAttempts = 1,
            BaseRetryDelay = TimeSpan.FromMilliseconds(100),
            MaxRetryDelay = TimeSpan.FromSeconds(5),
            RequestTimeout = TimeSpan.FromSeconds(10),
            DefaultTimeout = TimeSpan.FromSeconds(30),
            MaxConcurrentConnections = Environment.ProcessorCount * 2,
            MaxConnectionsPerServer = Environment.ProcessorCount,
            KeepAlivePingDelay = TimeSpan.FromMinutes(5)
        };

        public int MaxRetryAttempts { get; set; } = 3;
        public TimeSpan BaseRetryDelay { get; set; } = TimeSpan.FromMilliseconds(500);
        public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(30);
        public double RetryBackoffMultiplier { get; set; } = 2.0;

        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(100);
        /// <summary>
        /// A plain count of seconds, unlike the TimeSpan-typed timeouts around it.
        /// </summary>
        public int TimeoutBufferSeconds { get; set; } = 30; 

        /// <summary>
        /// Read from Environment.ProcessorCount each time an instance is created, so the limits
        /// follow the machine the code runs on.
        /// </summary>
        public int MaxConcurrentConnections { get; set; } = Environment.ProcessorCount * 4;
        public int MaxConnectionsPerServer { get; set; } = Environment.ProcessorCount * 2;

        public TimeSpan DnsRefreshInterval { get; set; } = TimeSpan.FromMinutes(10);
        public TimeSpan ConnectionIdleTimeout { get; set; } = TimeSpan.FromMinutes(2);
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public TimeSpan ResponseDrainTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan KeepAlivePingDelay { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan KeepAlivePingTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public int MaxRedirects { get; set; } = 10; 
        public int MaxCookieSize { get; set; } = 4096;
        public int MaxCookiesPerHost { get; set; } = 300;
        public int MaxTotalCookies { get; set; } = 3000;
        public bool IncludeModernBrowserHeaders { get; set; } = true;
    }
}
