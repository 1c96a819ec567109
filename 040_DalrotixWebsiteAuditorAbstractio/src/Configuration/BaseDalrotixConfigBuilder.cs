/*
 * Builds a DalrotixConfig by layering JSON settings files and environment variables, binding the
 * "Dalrotix" section, then overwriting several fields with the constructor's arguments and fixed
 * defaults. The constructor only stores its dependencies, so a subclass must call
 * BuildFromConfigurations before DalrotixConfig holds anything.
 */
using Serilog.Events;
using Serilog;
using Dalrotix.Configuration;
using Microsoft.Extensions.Configuration;
using System.Text.Json.Serialization;
using System.Text.Json;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Abstractions.Configuration;

using Infrastructure;
using Dalrotix.Common.Configuration;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Core.IO;

public abstract class BaseDalrotixConfigBuilder
{
    /// <summary>
    /// Stays null until BuildFromConfigurations succeeds; the private setter means only this class
    /// assigns it.
    /// </summary>
    public DalrotixConfig DalrotixConfig { get; private set; }
    public ApplicationType ApplicationType { get; }
    public IDataDirectories DataDirectories { get; }
    public ILokiLogger Logger { get; }

    private static readonly int DefaultMaximumUrlsPerCrawl = 10000;
    /// <summary>
    /// Public and not readonly, so changing it before a build alters that build's PublicUrl, Host
    /// and Port.
    /// </summary>
    public static string DefaultHostUrl = "http://localhost:10401";

    public BaseDalrotixConfigBuilder(
        ApplicationType applicationType,
        IDataDirectories dataDirectories,
        ILokiLogger logger
    )
    {
        ApplicationType = applicationType;
        DataDirectories = dataDirectories;
        Logger = logger;
    }

    /// <summary>
    /// Later sources win, so the environment-specific file overrides appsettings.json and
    /// environment variables override both files.
    /// </summary>
    protected void BuildFromConfigurations()
    {
        // Any failure is logged and swallowed, so callers must cope with DalrotixConfig staying
        // null.
        try
        {
            // Get the current environment setting
            var environment =
                Environment.GetEnvironmentVariable("Dalrotix__EnvironmentType")
                ?? nameof(EnvironmentType.Production);

            // Build configuration
            var config = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile(
                    $"appsettings.{environment}.json",
                    optional: true,
                    reloadOnChange: true
                )
                .AddEnvironmentVariables()
                .AddEnvironmentVariables("Dalrotix_")
                .Build();

            // Get strongly typed settings
            DalrotixConfig = config.GetSection("Dalrotix").Get<DalrotixConfig>() ?? new();

            if (DalrotixConfig == null)
            {
                throw new Exception("Unable to load dalrotix configuration.");
            }

            // Configure local paths
            DalrotixConfig.ApplicationType = ApplicationType;
            DalrotixConfig.ProgramFilesDirectory = DataDirectories.ApplicationBinDirectory;
            DalrotixConfig.DataDirectories = DataDirectories;

            DalrotixConfig.UserId = 0;
            DalrotixConfig.SubscriptionLicenseId = 0;
            // PublicUrl is set here whatever the JSON or environment supplied.
            DalrotixConfig.PublicUrl = DefaultHostUrl;

            // Configure host and port
            var url = new Uri(DalrotixConfig.PublicUrl);
            // With the default URL, Host becomes "localhost" and Port 10401; a URL without an
            // explicit port gets its scheme's default, such as 80 for http.
            DalrotixConfig.Host = url.Host;
            DalrotixConfig.Port = url.Port;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error building Dalrotix configuration");
        }
    }
}
