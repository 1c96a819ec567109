/*
 * Implements IDesktopApiClient as a thin wrapper over an injected HttpClient. Each endpoint method
 * pairs one request type with one fixed route and sends it through PostAsync, except the
 * connection check, which uses GetAsync. Both helpers turn the reply into a Result via
 * ToResultAsync and turn network errors, timeouts and other exceptions into failed Results.
 * Cancellation matching the caller's token still throws.
 */
using Dalrotix.Licensing.Desktop.Api.Client.Abstractions;
using Dalrotix.Licensing.Desktop.Api.Client.Http;
using Dalrotix.License.Abstractions.Account;
using Dalrotix.License.Abstractions.Features;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.Updates;
using Dalrotix.License.Abstractions.WebsiteAudit;
using Dalrotix.License.Abstractions;
using System.Net.Http.Json;

namespace Dalrotix.Licensing.Desktop.Api.Client;

public sealed class DesktopApiClient : IDesktopApiClient
{
    /// <summary>
    /// When registered through AddDesktopApiClient, its BaseAddress, Accept header and resilience
    /// handler come from that setup. The class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;

    public DesktopApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    // Log In
    public async Task<Result<AccountLoginResponse>> LoginAsync(AccountLoginRequest request, CancellationToken ct = default)
        => await PostAsync<AccountLoginRequest, AccountLoginResponse>("/api/v1/license3/account-login", request, ct);

    /// <summary>
    /// The body is parsed as a JSON string, so plain unquoted text comes back as a deserialization
    /// failure.
    /// </summary>
    public async Task<Result<string>> ResetPasswordAsync(PasswordResetRequest request, CancellationToken ct = default)
        => await PostAsync<PasswordResetRequest, string>("/api/v1/license3/account-reset-password", request, ct);

    public async Task<Result<bool>> CreateAccountAsync(AccountCreationRequest request, CancellationToken ct = default)
        => await PostAsync<AccountCreationRequest, bool>("/api/v1/license3/create-account", request, ct);

    // Subscription Licenses
    public async Task<Result<bool>> IsSubscriptionLicenseValidAsync(LicenseValidationRequest request, CancellationToken ct = default)
        => await PostAsync<LicenseValidationRequest, bool>("/api/v1/license3/is-subscription-license-valid", request, ct);

    public async Task<Result<bool>> ActivateSubscriptionLicenseAsync(LicenseValidationRequest request, CancellationToken ct = default)
        => await PostAsync<LicenseValidationRequest, bool>("/api/v1/license3/activate-subscription-license", request, ct);

    public async Task<Result<bool>> DeactivateSubscriptionLicenseAsync(LicenseValidationRequest request, CancellationToken ct = default)
        => await PostAsync<LicenseValidationRequest, bool>("/api/v1/license3/deactivate-subscription-license", request, ct);

    public async Task<Result<UserMachineLicenseData>> FetchSubscriptionLicensesAsync(AccountMachineRequest request, CancellationToken ct = default)
        => await PostAsync<AccountMachineRequest, UserMachineLicenseData>("/api/v1/license3/fetch-subscription-licenses", request, ct);

    public async Task<Result<SubscriptionLicense>> FetchTrialSubscriptionLicenseAsync(AccountMachineRequest request, CancellationToken ct = default)
        => await PostAsync<AccountMachineRequest, SubscriptionLicense>("/api/v1/license3/fetch-trial-subscription-license", request, ct);

    public async Task<Result<List<ExpiredLicenseWithFailedPayment>>> FetchRecentlyExpiredLicensesAsync(AccountMachineRequest request, CancellationToken ct = default)
        => await PostAsync<AccountMachineRequest, List<ExpiredLicenseWithFailedPayment>>("/api/v1/license3/fetch-recently-expired-licenses", request, ct);

    // Website Audit
    public async Task<Result<ViewReportResponse>> CanViewReportAsync(LicensedReportRequest request, CancellationToken ct = default)
        => await PostAsync<LicensedReportRequest, ViewReportResponse>("/api/v1/license3/can-view-report", request, ct);

    public async Task<Result<ViewReportResponse>> UpdateWebsiteAuditLogAsync(LicensedReportRequest request, CancellationToken ct = default)
        => await PostAsync<LicensedReportRequest, ViewReportResponse>("/api/v1/license3/update-website-audit-log", request, ct);

    public async Task<Result<bool>> SendAuditFinishedAlertAsync(AuditFinishedRequest request, CancellationToken ct = default)
        => await PostAsync<AuditFinishedRequest, bool>("/api/v1/audit/send-audit-finished-alert", request, ct);

    /// <summary>
    /// The caller chooses T. A reply that cannot be parsed as T becomes a failed Result, not an
    /// exception.
    /// </summary>
    public async Task<Result<T>> GetAuditConfigurationAsync<T>(LicensedConfigurationRequest request, CancellationToken ct = default)
        => await PostAsync<LicensedConfigurationRequest, T>("/api/v1/license3/get-audit-configuration", request, ct);

    // Updates
    public async Task<Result<UpdateAvailableResponse>> IsUpdateAvailableAsync(UpdateAvailableRequest request, CancellationToken ct = default)
        => await PostAsync<UpdateAvailableRequest, UpdateAvailableResponse>("/api/v1/updates/is-update-available", request, ct);

    // Newsletter
    public async Task<Result<bool>> NewsletterSignupAsync(EmailSignupRequest request, CancellationToken ct = default)
        => await PostAsync<EmailSignupRequest, bool>("/api/v1/license3/newsletter-signup", request, ct);

    // Test Functions
    public async Task<Result<string>> HasConnectionAsync(CancellationToken ct = default)
        => await GetAsync<string>("/api/v1/license3/has-connection", ct);

    public async Task<Result<ResolveFeaturesResponse>> ResolveFeaturesAsync(ResolveFeaturesRequest request, CancellationToken ct = default)
        => await PostAsync<ResolveFeaturesRequest, ResolveFeaturesResponse>("/api/v1/features/resolve", request, ct);

    /// <summary>
    /// Every POST route above goes through here, so error wording is the same for all of them.
    /// TaskCanceledException derives from OperationCanceledException, and both clauses must precede
    /// the Exception clause, or cancellation would be reported as an unexpected error.
    /// </summary>
    private async Task<Result<TResponse>> PostAsync<TRequest, TResponse>(string endpoint, TRequest request, CancellationToken ct)
    {
        try
        {
            // Routes begin with a slash, so they resolve from the host root: a base address whose
            // path is /app/ still sends the request to /api/v1/... on that host, dropping /app.
            var response = await _httpClient.PostAsJsonAsync(endpoint, request, JsonSerializerOptionsProvider.Options, ct);
            // An error status does not throw here; ToResultAsync turns it into a failed Result
            // holding the status code and body.
            return await response.ToResultAsync<TResponse>(ct);
        }
        catch (HttpRequestException ex)
        {
            // Reached for transport failures, since error status codes are handled by
            // ToResultAsync instead of being thrown.
            return Result<TResponse>.Failure($"Network error: {ex.Message}");
        }
        catch (TaskCanceledException ex) when (ex.CancellationToken != ct)
        {
            // Only cancellations carrying a token other than ct land here, such as an HttpClient
            // timeout. They become a failed Result.
            return Result<TResponse>.Failure("Request timed out");
        }
        catch (OperationCanceledException)
        {
            // Any cancellation the filter above did not take, including one tied to ct, escapes to
            // the caller.
            throw; // Propagate user cancellation
        }
        catch (Exception ex)
        {
            // Only the message survives; the exception type and stack trace are dropped.
            return Result<TResponse>.Failure($"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirrors PostAsync without a request body. The shared JSON options apply only when
    /// ToResultAsync reads the reply.
    /// </summary>
    private async Task<Result<TResponse>> GetAsync<TResponse>(string endpoint, CancellationToken ct)
    {
        try
        {
            var response = await _httpClient.GetAsync(endpoint, ct);
            return await response.ToResultAsync<TResponse>(ct);
        }
        catch (HttpRequestException ex)
        {
            return Result<TResponse>.Failure($"Network error: {ex.Message}");
        }
        catch (TaskCanceledException ex) when (ex.CancellationToken != ct)
        {
            return Result<TResponse>.Failure("Request timed out");
        }
        catch (OperationCanceledException)
        {
            throw; // Propagate user cancellation
        }
        catch (Exception ex)
        {
            return Result<TResponse>.Failure($"Unexpected error: {ex.Message}");
        }
    }
}
