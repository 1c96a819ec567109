/*
 * Runs DesktopLicenseClientContext over a DesktopLicenseClient pointed at LicenseServerStandIn,
 * starting from saved Pro settings for licence 42. The settings live in a local variable that the
 * context reads and replaces through its two delegates, so the final asserts see whatever the
 * context saved.
 */
using Dalrotix.Configuration;
using Dalrotix.Desktop.Core.Licensing;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Stubs.LicenseServer;
using Xunit;

namespace Dalrotix.Tests.Start;

/// <summary>
/// The licence context the desktop starts with (Program: DesktopLicenseClientContext over
/// DesktopLicenseClient), against the licence server stand-in on 127.0.0.1, which grants nothing.
/// </summary>
public class DesktopLicenceContextTests
{
    [Fact]
    public async Task A_signed_in_user_without_a_granted_licence_keeps_no_licence_and_activation_fails()
    {
        await using var server = await LicenseServerStandIn.StartAsync();
        var logger = new BaseLokiLogger(new LokiLoggerBuilderOptions { Application = "tests" });
        var client = new DesktopLicenseClient(new LicenseCheckerOptions { BaseUri = server.BaseAddress, Logger = logger });
        ILicenseSettings settings = new Settings { UserId = 7, SubscriptionLicenseId = 42, LicenseType = LicenseType.Pro, MachineId = "machine-1" };
        var context = new DesktopLicenseClientContext(logger, client)
        {
            GetLicenseSettings = () => settings,
            SaveLicenseSettings = saved => settings = saved,
        };

        // Activating licence 42 fails before any sync has run.
        Assert.False(context.ActivateLicense(42));

        var license = context.SyncAndSaveSubscriptionLicense(activateAssignedPaid: true);

        Assert.Equal(LicenseType.None, license.Type);
        Assert.Equal(LicenseType.None, settings.LicenseType);
        // After the sync, the saved settings change from Pro with id 42 to None with id 0.
        Assert.Equal(0, settings.SubscriptionLicenseId);
    }
}
