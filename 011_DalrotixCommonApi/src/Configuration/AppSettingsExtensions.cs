using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Dalrotix.Common.Api.Configuration;

public static class AppSettingsExtensions
{
    /// <summary>
    /// Helper method used to map a config view endpoint conditionally
    /// </summary>
    /// <remarks>
    /// A view of the whole application configuration for aiding in debugging,
    /// only mapped in the Development environment
    /// </remarks>
    public static WebApplication MapConfigurationDebugView(this WebApplication app, ConfigurationManager configuration)
    {
        // publish configuration endpoint with
        // /config path to app to allow viewing of configuration layers
        if (!app.Environment.IsDevelopment())
        {
            return app;
        }

        app.MapGet("/config", ctx =>
        {
            // GetDebugView lists every key with its value and the provider it came from, so this
            // reply exposes all configured secrets.
            var debugView = configuration
                .GetDebugView();
            return ctx.Response.WriteAsync(debugView);
        });

        return app;
    }

    /// <summary>
    /// Configuration for appsettings controls
    /// </summary>
    public static IConfigurationBuilder AddWebAppSettings(this IHostApplicationBuilder builder)
    {
        // Relative appsettings paths below resolve against the process working directory, not the
        // assembly folder.
        var initialConfigurationBuilder = builder.Configuration.SetBasePath(Directory.GetCurrentDirectory());

        // add appsettings based on environment name of host
        return AddAppSettings(builder.Environment.EnvironmentName, initialConfigurationBuilder);
    }

    /// <summary>
    /// Later sources override earlier ones: environment variables beat the environment file, which
    /// beats appsettings.json. Both files are optional and reload when changed on disk.
    /// </summary>
    private static IConfigurationBuilder AddAppSettings(string environmentName,
        IConfigurationBuilder builder) =>
        builder
            .AddJsonFile("appsettings.json", true, true)
            .AddJsonFile($"appsettings.{environmentName}.json", true, true)
            .AddEnvironmentVariables();
}
