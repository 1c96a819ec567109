/*
 * Runs one-off maintenance after host start-up. It resolves its services from a fresh scope, and
 * outside a container it empties the temp data directory. It updates user agents once, guarded by
 * a saved settings flag, then backfills audit data sizes and deletes old Google accounts through a
 * writeable main database session. Failures in the database steps are logged as fatal and not
 * rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrotix.Common.IO;
using Dalrotix.Configuration;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google;
using Dalrotix.Core.IO;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

public sealed class ApplicationStartMaintenanceHostedService : BackgroundService
{
    private IServiceScopeFactory _serviceScopeFactory;

    public ApplicationStartMaintenanceHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields first so StartAsync returns to the host instead of waiting on the synchronous
        // work below.
        await Task.Yield();
        // The scope spans the whole method, so scoped services resolved from it stay valid until
        // maintenance ends.
        using var scope = _serviceScopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>();
        logger.Information("[ApplicationStartMaintenanceHostedService.ExecuteAsync] ApplicationStartMaintenanceHostedService Started");
        var dataDirectories = scope.ServiceProvider.GetRequiredService<IDataDirectories>();
        var db = MainDatabaseSessionFactory.CreateWriteableSession();
        var settingsHelper = scope.ServiceProvider.GetRequiredService<SettingsHelper>();
        Settings settings = settingsHelper.Settings;

        // Only the exact value "true" skips the wipe; an unset variable or any other value cleans
        // the directory.
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") != "true")
        {
            CleanUpTempDirectory(dataDirectories, logger);
        }

        try
        {
            logger.Information("[ApplicationStartMaintenanceHostedService.ExecuteAsync] Tidying up website audit and project data.");
            // The flag is set and saved only after the update succeeds, so a failure leaves it
            // false and the next start retries.
            if (!settings.UpdatedMobileAudits)
            {
#pragma warning disable CS0618
                UserAgentUpdater.UpdateUserAgents(db);
#pragma warning restore CS0618
                settings.UpdatedMobileAudits = true;
                settings.Save();
            }

            // Backfill WebsiteAudits.DataSizeMB for audits that have no stored size.
            db.ExecuteCommand(new UpdateWebsiteAuditsDataSizeCommand());

            // Clean up old Google accounts
            db.ExecuteCommand(new DeleteOldGoogleAccountsCommand());
        }
        catch (OperationCanceledException oce)
        {
            // Cancellation is logged apart from other errors; neither is rethrown, so the service
            // simply finishes.
            logger.Fatal(oce, "[ApplicationStartMaintenanceHostedService.ExecuteAsync] Application Start Maintenance Cancelled");
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "[ApplicationStartMaintenanceHostedService.ExecuteAsync] Error Tidying up website audit and project data.");
        }
    }

    private static void CleanUpTempDirectory(IDataDirectories dataDirectories, Serilog.ILogger logger)
    {
        logger.Information("[ApplicationStartMaintenanceHostedService.CleanUpTempDirectory] Cleaning up temp directory.");
        try
        {
            logger.Information("[ApplicationStartMaintenanceHostedService.CleanUpTempDirectory] Creating temp directory.");
            // Deletes the directory with its contents and recreates it empty; errors are only
            // logged, so maintenance continues to the database steps.
            DirectoryManager.DeleteAndCreateDirectory(dataDirectories.TempDirectory, null);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[ApplicationStartMaintenanceHostedService.CleanUpTempDirectory] Error cleaning up temp directory.");
        }
    }
}
