/*
 * Registers Redis with the dependency injection container by turning settings derived from the
 * Dalrotix configuration into StackExchange.Redis connection options, creating one shared
 * multiplexer from them, and exposing an IDatabase singleton obtained through that multiplexer.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using StackExchange.Redis;

namespace Dalrotix.Core.Caching;

public static class RedisExtensions
{
    public static void AddRedisCache(this IServiceCollection services, DalrotixConfig dalrotixConfig)
    {
        var redisOptions = RedisOptions.Default(dalrotixConfig);
        
        var configOptions = new ConfigurationOptions
        {
            EndPoints = { { redisOptions.Host, redisOptions.Port } },
            Password = redisOptions.Password,
            DefaultDatabase = (int)redisOptions.Database,
            ConnectTimeout = redisOptions.ConnectTimeout,
            SyncTimeout = redisOptions.SyncTimeout,
            AbortOnConnectFail = redisOptions.AbortOnConnectFail,
            ConnectRetry = redisOptions.ConnectRetry,
            KeepAlive = redisOptions.KeepAlive,
            AllowAdmin = redisOptions.AllowAdmin,
            ConfigCheckSeconds = 10
        };

        // Add automatic reconnection handling
        configOptions.ReconnectRetryPolicy = new ExponentialRetry(5000);

        // The factory runs on first resolution, so Connect blocks that caller until the connection
        // attempt finishes; the container then reuses this multiplexer.
        services.AddSingleton<IConnectionMultiplexer>(sp =>
        {
            return ConnectionMultiplexer.Connect(configOptions);
        });

        services.AddSingleton<IDatabase>(sp =>
        {
            var connectionMultiplexer = sp.GetRequiredService<IConnectionMultiplexer>();
            // With no argument, GetDatabase uses the DefaultDatabase set above.
            return connectionMultiplexer.GetDatabase();
        });
    }
}
