/*
 * Loads DalrotixLoggerOptions from the section of that name in the required appsettings.json,
 * layered with an optional per-environment file.
 */
using Microsoft.Extensions.Configuration;

namespace Dalrotix.Logging;

public static class DalrotixLoggerConfiguration
{
    public static DalrotixLoggerOptions? GetFromAppSettings()
    {
        // If the variable is unset, Production is used, so appsettings.Production.json is read
        // when it exists.
        var environmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";

        var configuration = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("appsettings.json")
            .AddJsonFile("appsettings." + environmentName + ".json", optional: true)
            .Build();

        // Returns null when the section is absent.
        return configuration.GetSection("DalrotixLoggerOptions").Get<DalrotixLoggerOptions>();
    }
}
