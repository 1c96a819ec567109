/*
 * Runs one-off tidy-up work in the background once the host starts. It clears the temp directory
 * when not in a container. It refreshes user agents until the UpdatedMobileAudits setting has been
 * saved as true. It then recalculates audit data sizes and deletes old Google accounts through one
 * writeable database session. One DI scope and that session serve the whole run and are disposed
 * when it ends. Failures in the tidy-up steps are logged rather than rethrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrotix.Common.IO;
using Dalrotix.Configuration;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Google;
using Dalrotix.Core.IO;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Monitoring.Logging;
using Serilog;
using CoreFactoryDb = Dalrotix.Core.Data.MainDatabaseSessionFactory;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

public sealed class ApplicationStartMaintenanceHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public ApplicationStartMaintenanceHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // BackgroundService starting waits for ExecuteAsync only until its first await. Yielding
        // here returns control to the host at once, so the synchronous work below does not hold up
        // startup.
        await Task.Yield();

        using var scope = _serviceScopeFactory.CreateScope();
        var logger = scope.ServiceProvider
            .GetRequiredService<ILokiLogger>()
            .ForContext<ApplicationStartMaintenanceHostedService>();

        logger.Information("ApplicationStartMaintenanceHostedService Started");

        var dataDirectories = scope.ServiceProvider.GetRequiredService<IDataDirectories>();
        using var db = CoreFactoryDb.CreateWriteableSession();
        var settings = scope.ServiceProvider.GetRequiredService<SettingsHelper>().Settings;

        // Only the exact string "true" counts as a container; an unset variable or any other value
        // keeps the temp clean-up on.
        var inDockerContainer = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";

        if (!inDockerContainer)
        {
            CleanUpTempDirectory(dataDirectories, logger);
        }

        try
        {
            logger.Information("Tidying up website audit and project data.");

            // The flag is set and saved only after UpdateUserAgents returns, so an exception there
            // leaves it false and the update runs again on the next start.
            if (!settings.UpdatedMobileAudits) 
            {
                UserAgentUpdater.UpdateUserAgents(db);
                settings.UpdatedMobileAudits = true;
                scope.ServiceProvider.GetRequiredService<SettingsHelper>().Save(settings);
            }

            // These commands run on every start, unlike the user-agent update above.
            db.ExecuteCommand(new UpdateWebsiteAuditsDataSizeCommand());
            db.ExecuteCommand(new DeleteOldGoogleAccountsCommand());
        }
        catch (OperationCanceledException ex)
        {
            logger.Information(ex, "Application start maintenance cancelled for {UserId}", settings.UserId);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error tidying up website audit and project data for {UserId}", settings.UserId);
        }
    }
    /// <summary>
    /// Deletes and recreates the temp directory. A failure only logs a warning, so the database
    /// maintenance that follows still runs.
    /// </summary>
    private static void CleanUpTempDirectory(IDataDirectories dataDirectories, ILogger logger)
    {
        logger.Information("Cleaning up temp directory.");

        try
        {
            logger.Information("Creating temp directory.");
            DirectoryManager.DeleteAndCreateDirectory(dataDirectories.TempDirectory, null);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Error cleaning up temp directory {FilePath}", dataDirectories.TempDirectory);
        }
    }
}
