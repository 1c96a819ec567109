using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.Core.Caching;

/// <summary>
/// Represents redis options 
/// </summary>
public sealed class RedisOptions : BaseRedisOptions
{
    /// <summary>
    /// Copies the Redis section of the app config. It throws ArgumentNullException when that
    /// section is absent.
    /// </summary>
    public static RedisOptions Default(DalrotixConfig dalrotixConfig)
    {
        // Only Redis is null-checked. A null dalrotixConfig itself fails with
        // NullReferenceException on this line.
        ArgumentNullException.ThrowIfNull(dalrotixConfig.Redis);

        var redisConfig = dalrotixConfig.Redis;

        return new RedisOptions
        {
            Host = redisConfig.Host,
            Port = redisConfig.Port,
            Password = redisConfig.Password,
            Database = redisConfig.Database
        };
    }
}
