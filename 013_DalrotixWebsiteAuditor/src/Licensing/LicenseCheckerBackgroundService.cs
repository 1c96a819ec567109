/*
 * Runs a hosted background service that, outside Docker, re-checks the user's subscription
 * licenses every six hours and records failures on the shared settings object. ExecuteAsync
 * creates a single scope that lives as long as the service, so every check resolves its services
 * from that same scope. CheckForValidLicense skips users without a positive user id and license
 * id. CheckForValidLicenses then refreshes the licenses and sets the failure flags and reason.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Configuration;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.WebsiteAuditor.Licensing;

public sealed class LicenseCheckerBackgroundService(IServiceScopeFactory serviceScopeFactory) : BackgroundService
{
    /// <summary>
    /// Interval in hours, converted with TimeSpan.FromHours.
    /// </summary>
    private const int LicenseCheckInterval = 6;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var scope = serviceScopeFactory.CreateScope();
        var logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>();
        var dalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();
        if (dalrotixConfig.IsRunningInDocker)
        {
            logger.Information("[LicenseCheckerBackgroundService.ExecuteAsync] Cloud instance, skipping license check");
            return;
        }
        var timeSpan = TimeSpan.FromHours(LicenseCheckInterval);
        // A PeriodicTimer's first tick comes after one full interval, so the first check runs six
        // hours after start, not at startup.
        using var timer = new PeriodicTimer(timeSpan);

        try
        {
            // Cancellation throws OperationCanceledException, which is swallowed so the stop
            // message is still logged. Any other exception thrown by a check ends this loop for
            // good after being logged.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                CheckForValidLicense(scope, logger);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "[LicenseCheckerBackgroundService.ExecuteAsync] Error occurred whilst checking for a valid license");
        }
        
        logger.Information("[LicenseCheckerBackgroundService.ExecuteAsync] Stopping LicenseCheckerBackgroundService");
    }

    private static void CheckForValidLicense(IServiceScope serviceScope, ILokiLogger logger)
    {
        logger.Information("[LicenseCheckerBackgroundService.CheckForValidLicense] Checking license");

        var licenseClientContext = serviceScope.ServiceProvider.GetRequiredService<ILicenseClientContext>();
        var settings = serviceScope.ServiceProvider.GetRequiredService<SettingsHelper>().Settings;

        // "is not > 0" is true for null, zero and negatives, and a null settings object makes
        // settings?.UserId null, so it returns here too.
        if (settings?.UserId is not > 0 || settings.SubscriptionLicenseId is not > 0)
        {
            return;
        }
        
        CheckForValidLicenses(settings, licenseClientContext, logger);
    }

    internal static void CheckForValidLicenses(Settings settings, ILicenseClientContext licenseClientContext, Serilog.ILogger logger)
    {
        try
        {
            // Passes only when the refresh returns data and at least one license is neither None
            // nor FreeTier. For example, a user holding only a FreeTier license falls through to
            // the failure path. This return leaves any earlier failure flags as they are.
            if (licenseClientContext.TryRefreshUsersSubscriptionLicenses() is { } machineLicenseData 
                && machineLicenseData.Licenses.Any(l => l.Type != LicenseType.None && l.Type != LicenseType.FreeTier))
            {
                return;
            }

            // An existing failure keeps its original reason rather than being overwritten.
            if (settings.LicenseCheckFailed)
            {
                return;
            }

            settings.LicenseCheckFailed = true;
            settings.LicenseCheckedFailedReason = "No Desktop or Server licenses found";
        }
        catch (Exception ex)
        {
            // When an exception occurs, the reason is always overwritten and the server connection
            // is also marked as failed.
            settings.LicenseServerConnectionFailed = true;
            settings.LicenseCheckFailed = true;
            settings.LicenseCheckedFailedReason = ex.Message;
            logger.Warning(ex, "[LicenseCheckerBackgroundService.CheckForValidLicenses] Error occurred whilst checking if User {UserId} has a valid license", settings.UserId);
        }
    }
}
