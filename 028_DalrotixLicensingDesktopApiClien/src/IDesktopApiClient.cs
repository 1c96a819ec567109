/*
 * Declares the asynchronous contract for a desktop licensing client, covering account sign-in and
 * creation, subscription license checks, website audit reporting, update and connectivity checks,
 * newsletter signup and feature resolution. Every member returns a Task of Result wrapping its
 * payload and accepts an optional CancellationToken that defaults to none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Account;
using Dalrotix.License.Abstractions.Features;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.Updates;
using Dalrotix.License.Abstractions.WebsiteAudit;

namespace Dalrotix.Licensing.Desktop.Api.Client.Abstractions
{
  public interface IDesktopApiClient
  {
    Task<Result<AccountLoginResponse>> LoginAsync(AccountLoginRequest request, CancellationToken ct = default);
    Task<Result<string>> ResetPasswordAsync(PasswordResetRequest request, CancellationToken ct = default);
    Task<Result<bool>> CreateAccountAsync(AccountCreationRequest request, CancellationToken ct = default);

    /// <summary>
    /// Validation, activation and deactivation all take the same LicenseValidationRequest, so one
    /// request object can serve each step.
    /// </summary>
    Task<Result<bool>> IsSubscriptionLicenseValidAsync(LicenseValidationRequest request, CancellationToken ct = default);
    Task<Result<bool>> ActivateSubscriptionLicenseAsync(LicenseValidationRequest request, CancellationToken ct = default);
    Task<Result<bool>> DeactivateSubscriptionLicenseAsync(LicenseValidationRequest request, CancellationToken ct = default);
    Task<Result<UserMachineLicenseData>> FetchSubscriptionLicensesAsync(AccountMachineRequest request, CancellationToken ct = default);
    Task<Result<SubscriptionLicense>> FetchTrialSubscriptionLicenseAsync(AccountMachineRequest request, CancellationToken ct = default);
    Task<Result<List<ExpiredLicenseWithFailedPayment>>> FetchRecentlyExpiredLicensesAsync(AccountMachineRequest request, CancellationToken ct = default);

    /// <summary>
    /// Both report members take a LicensedReportRequest and yield a ViewReportResponse, differing
    /// only in the operation named.
    /// </summary>
    Task<Result<ViewReportResponse>> CanViewReportAsync(LicensedReportRequest request, CancellationToken ct = default);
    Task<Result<ViewReportResponse>> UpdateWebsiteAuditLogAsync(LicensedReportRequest request, CancellationToken ct = default);
    Task<Result<bool>> SendAuditFinishedAlertAsync(AuditFinishedRequest request, CancellationToken ct = default);
    /// <summary>
    /// The caller picks T, and nothing in this contract constrains the configuration type.
    /// </summary>
    Task<Result<T>> GetAuditConfigurationAsync<T>(LicensedConfigurationRequest request, CancellationToken ct = default);

    Task<Result<UpdateAvailableResponse>> IsUpdateAvailableAsync(UpdateAvailableRequest request, CancellationToken ct = default);
    Task<Result<bool>> NewsletterSignupAsync(EmailSignupRequest request, CancellationToken ct = default);
    /// <summary>
    /// This is the only member that takes no request object, only the token, and its payload is a
    /// string.
    /// </summary>
    Task<Result<string>> HasConnectionAsync(CancellationToken ct = default);

    Task<Result<ResolveFeaturesResponse>> ResolveFeaturesAsync(ResolveFeaturesRequest request, CancellationToken ct = default);
  }
}
