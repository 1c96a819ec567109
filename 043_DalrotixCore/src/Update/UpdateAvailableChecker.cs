/*
 * Answers whether a newer application version exists, asking the licence client at most about once
 * an hour and otherwise replaying the result stored in the shared settings. A live check copies
 * the reply into a fresh response, trims four-part version strings to three parts, writes those
 * values and a timestamp into settings and saves them. A failed check is logged and yields a
 * response that carries only the running version.
 */
using System;
using Serilog;
using System.Text.RegularExpressions;
using Dalrotix.Common;
using Dalrotix.Core.Configuration;
using Dalrotix.Configuration;
using Dalrotix.Core.Logging;
using Dalrotix.License.Abstractions.Updates;
using Dalrotix.Core.Extensions;

namespace Dalrotix.Core.Update;

public static partial class UpdateAvailableChecker
{
    public static UpdateAvailableResponse IsUpdateAvailable()
    {
        var logger = LoggerInstance.Logger.ForContext(typeof(UpdateAvailableChecker));
        var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

        // Cache window: a check made 40 minutes ago gives 0.67 hours, so the stored values are
        // returned with no request. A timestamp ahead of the clock gives a negative span and is
        // also served from the cache.
        if (settings.UpdateAvailableLastChecked is not null && (DateTime.Now - settings.UpdateAvailableLastChecked.Value).TotalHours < 1)
        {
            // if settings.UpdateAvailableLastChecked is less than 1 hour - return the last result in App.Settings
            return new UpdateAvailableResponse
            {
                UpdateAvailable = settings.UpdateAvailable,
                ForceUpdate = settings.ForceUpdate,
                CustomerVersion = settings.CustomerVersion,
                NewVersion = settings.NewVersion
            };
        }

        // else make the request to the licence server.
        var request = new UpdateAvailableRequest
        {
            UserId = settings.UserId ?? 0,
            Version = ApplicationVersionExtensions.CurrentVersion.ToString(),
            SubscriptionLicenseId = settings.SubscriptionLicenseId ?? 0
        };

        try
        {
            var result = StaticServiceProvider.Common.LicenseClient.IsUpdateAvailable(request);

            // Create new response because SettingsHelper.Settings.Save() is going to modify our object.
            var response = new UpdateAvailableResponse
            {
                UpdateAvailable = result.UpdateAvailable,
                ForceUpdate = result.ForceUpdate,
                CustomerVersion = ThreePartVersionNumber(result.CustomerVersion),
                NewVersion = ThreePartVersionNumber(result.NewVersion)
            };

            settings.UpdateAvailable = result.UpdateAvailable;
            settings.ForceUpdate = result.ForceUpdate;
            settings.CustomerVersion = ThreePartVersionNumber(result.CustomerVersion);
            settings.NewVersion = ThreePartVersionNumber(result.NewVersion);
            // The timestamp is written only after a successful reply, so after a failure the next
            // call asks the server again instead of waiting an hour.
            settings.UpdateAvailableLastChecked = DateTime.Now;
            StaticServiceProvider.Common.SettingsHelper.Save(settings);

            return response;
        }
        catch (Exception e)
        {
            logger.Error(e, "Update available check failed for {SubscriptionLicenseId}",
                request.SubscriptionLicenseId);
        }

        // UpdateAvailable and ForceUpdate are left unset here, and the version is the full
        // untrimmed string that was sent in the request.
        return new UpdateAvailableResponse { CustomerVersion = request.Version };
    }

    public static string ThreePartVersionNumber(string versionNumber)
    {
        if (ThreePartVersionRegex().IsMatch(versionNumber))
        {
            var finalStop = versionNumber.LastIndexOf('.');
            if (finalStop >= 0)
            {
                versionNumber = versionNumber.Substring(0, finalStop);
            }
        }
        return versionNumber;
    }

    [GeneratedRegex(@"(^[0-9]+.[0-9]+.[0-9]+.[0-9]+$)", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex ThreePartVersionRegex();
}
