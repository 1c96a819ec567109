/*
 * Holds licensing state for the running application. It reaches settings through replaceable load
 * and save delegates and holds the license client, the user's machine license data and the current
 * subscription license. Its methods load, sync, activate or deactivate that license and check
 * validity, with a separate check against the cached state.
 */
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Subscription;

namespace Dalrotix.License.Abstractions
{
    public interface ILicenseClientContext
    {
        /// <summary>
        /// Settings are read and written through these delegates, so the host decides where they
        /// are stored.
        /// </summary>
        Func<ILicenseSettings> GetLicenseSettings { get; set; }

        Action<ILicenseSettings> SaveLicenseSettings { get; set; }

        ILicenseClient LicenseClient { get; }

        UserMachineLicenseData UserMachineLicenseData { get; set; }

        SubscriptionLicense SubscriptionLicense { get; }

        Serilog.ILogger GetFreshLogger();

        void LoadLicense();

        void UpdateSettingsFromSubscriptionLicense();

        SubscriptionLicense GetSubscriptionLicense(bool? activated = null);

        SubscriptionLicense SyncAndSaveSubscriptionLicense(bool activateAssignedPaid = false);

        UserMachineLicenseData CreateDefaultUserMachineLicenseDataAndSubscriptionLicense();

        SubscriptionLicense CreateDefaultSubscriptionLicense();

        /// <summary>
        /// Both take 0 by default.
        /// </summary>
        void DeactivateLicense(int subscriptionLicenseId = 0);

        bool ActivateLicense(int subscriptionLicenseId = 0);

        bool IsCachedLicenseValid();

        void UpdateLicenseChecked(bool valid);

        void GetUserMachineLicenseData();

        UserMachineLicenseData FetchUsersSubscriptionLicenses();

        UserMachineLicenseData TryRefreshUsersSubscriptionLicenses();

        bool IsLicenseValid();

        void EnrichLoggers();
    }
}
