using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Desktop.Core.Licensing;

/// <summary>
/// The desktop's licence context: licences are synced the desktop way, and the licence in force is
/// mirrored into the saved licence settings.
/// </summary>
public sealed class DesktopLicenseClientContext : BaseLicenseClientContext
{
    public DesktopLicenseClientContext(ILokiLogger logger, ILicenseClient licenseClient)
        : base(logger, licenseClient)
    {
    }

    public override SubscriptionLicense SyncAndSaveSubscriptionLicense(bool activateAssignedPaid = false)
        => SyncAndSaveDesktopSubscriptionLicense(activateAssignedPaid);

    public override void UpdateSettingsFromSubscriptionLicense()
    {
        var license = SubscriptionLicense;
        if (license is null)
        {
            return;
        }

        var settings = LoadSettings();
        settings.SubscriptionLicenseId = license.Id;
        settings.LicenseType = license.Type;
        settings.LicenseExpiryDate = license.ExpiryDate;
        settings.LicenseOwnerEmail = license.OwnerEmail;
        SaveSettings(settings);
    }
}
