/*
 * Synchronous client contract for the licensing service. It covers logging in and out, checking,
 * activating and deactivating licenses tied to a machine, fetching a user's subscription licenses,
 * registration and password reset, report access, update checks, server user management, and raw
 * GET or JSON POST calls. Most calls take a single request object. Requests built from user and
 * machine ids reuse LicenseValidationRequest or AccountMachineRequest, whose IsValid checks can be
 * run before calling.
 */
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Account;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.License.Abstractions.Server;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.Updates;
using Dalrotix.License.Abstractions.WebsiteAudit;

namespace Dalrotix.License.Abstractions
{
    public interface ILicenseClient
    {
        SubscriptionLicense GetSubscriptionLicense();

        void UpdateOptions(LicenseCheckerOptions options);

        AccountLoginResponse Login(AccountLoginRequest accountLoginRequest);

        /// <summary>
        /// Async form of Login that takes the same request and returns the same response type.
        /// </summary>
        Task<AccountLoginResponse> LoginAsync(
            AccountLoginRequest accountLoginRequest,
            CancellationToken cancellationToken = default);

        AccountLoginResponse ServerLogin(ServerLoginRequestModel accountLoginRequest);

        /// <summary>
        /// The license type is passed alongside the request, and deactivateLicenses defaults to
        /// false.
        /// </summary>
        void LogOut(LicenseValidationRequest licenseValidationRequest, LicenseType licenseType, bool deactivateLicenses = false);

        string GenerateMachineId();

        string ResetPassword(PasswordResetRequest passwordResetRequest);

        bool IsValid(LicenseValidationRequest licenseValidationRequest);

        bool ActivateLicense(LicenseValidationRequest licenseValidationRequest);

        bool DeactivateLicense(LicenseValidationRequest licenseValidationRequest);

        ViewReportResponse CanViewReport(LicensedReportRequest licensedReportRequest);

        ViewReportResponse UpdateWebsiteAuditLog(LicensedReportRequest licensedReportRequest);

        UserMachineLicenseData FetchUsersSubscriptionLicenses(AccountMachineRequest accountMachineRequest);

        List<ExpiredLicenseWithFailedPayment> FetchUsersRecentlyExpiredLicenses(AccountMachineRequest accountMachineRequest);

        SubscriptionLicense FetchTrialSubscriptionLicense(AccountMachineRequest accountMachineRequest);

        RegistrationResult Register(AccountCreationRequest accountCreationRequest);

        bool NewsletterSignup(EmailSignupRequest emailSignupRequest);

        /// <summary>
        /// These network-bound checks accept a cancellation token and default to none.
        /// </summary>
        List<string> GetTldList(CancellationToken token = default);

        bool HasInternetConnection(CancellationToken token = default);

        void SendAuditFinishedAlert(AuditFinishedRequest request);

        UpdateAvailableResponse IsUpdateAvailable(UpdateAvailableRequest request);

        /// <summary>
        /// The generic return type lets the caller choose the shape the configuration is read into.
        /// </summary>
        T GetWebsiteAuditorConfiguration<T>(LicensedConfigurationRequest licensedConfigurationRequest);

        bool SendServerKey(SendServerKeyRequest request);

        bool SendServerInvite(SendServerKeyRequest request);

        AddServerUserResult AddServerUser(AddServerUserRequest request);

        List<ServerUser> DeleteServerUser(DeleteServerUserRequest request);

        List<ServerUser> FetchServerUsers(ServerUsersRequest request);

        /// <summary>
        /// Generic helpers for arbitrary URLs, where T is the type the response is read as.
        /// </summary>
        T Get<T>(string url);

        T PostJsonToUrl<T>(string url, object data);
    }
}
