/*
 * Redis connection settings whose defaults are host localhost, port 6379 and database 0.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration;

public sealed class RedisConfig
{
    public string Host { get; set; } = "localhost";

    public int Port { get; set; } = 6379;

    public string Password { get; set; } = "REDIS_PASSWORD_PLACEHOLDER";

    public int Database { get; set; }
}
