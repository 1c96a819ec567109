/*
 * Tears down an account's remote relay and license state when the user switches account or logs
 * out, and then clears local state. SwitchAccountAsync and LogoutAsync pass the same arguments to
 * RunAsync, which asks for an account logout only when a lifecycle client is given. RunAsync goes
 * in order: stop the relay session, retire the enrollment credential, deactivate the license, log
 * out the account. Each step records a failure flag instead of throwing, so later steps still run.
 * clearLocal runs in a finally block with CancellationToken.None.
 */
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Account;
using Ex = System.Exception;

namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Pairs the current relay enrollment with the result of the account-switch teardown.
/// </summary>
internal sealed record DesktopLoginPreparation(
    Security.RelayInstallationEnrollment Current,
    RemoteAccountLifecycleResult SwitchLifecycle);

/// <summary>
/// RunAsync fills these flags by position: retirement, deactivation, account logout, then session
/// stop.
/// </summary>
internal sealed record RemoteAccountLifecycleResult(
    bool RetirementFailed,
    bool DeactivationFailed,
    bool AccountLogoutFailed = false,
    bool SessionStopFailed = false)
{
    /// <summary>
    /// True when any step failed.
    /// </summary>
    internal bool HasFailure =>
        SessionStopFailed || RetirementFailed || DeactivationFailed || AccountLogoutFailed;
}

internal static class AccountRelayEnrollmentWorkflow
{
    /// <summary>
    /// How long retirement may still take when the caller's token is already cancelled.
    /// </summary>
    private static readonly TimeSpan CancelledRetirementTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Account logout is requested exactly when a lifecycle client is given.
    /// </summary>
    internal static Task<RemoteAccountLifecycleResult> SwitchAccountAsync(
        Dalrotix.WebsiteAuditor.Abstractions.Relay.IDesktopRelaySessionCoordinator? coordinator,
        IRelayInstallationEnrollmentClient? enrollmentClient,
        IAsyncAccountLifecycleClient? accountLifecycleClient,
        Security.RelayInstallationEnrollment? enrollment,
        Dalrotix.License.Abstractions.Account.LicenseValidationRequest? licenseRequest,
        bool deactivateLicense,
        Func<CancellationToken, Task> clearLocal,
        CancellationToken cancellationToken) =>
        RunAsync(coordinator, enrollmentClient, accountLifecycleClient, enrollment,
            licenseRequest, deactivateLicense,
            accountLifecycleClient is not null, clearLocal, cancellationToken);

    /// <summary>
    /// Passes the same arguments to RunAsync as SwitchAccountAsync does.
    /// </summary>
    internal static Task<RemoteAccountLifecycleResult> LogoutAsync(
        Dalrotix.WebsiteAuditor.Abstractions.Relay.IDesktopRelaySessionCoordinator? coordinator,
        IRelayInstallationEnrollmentClient? enrollmentClient,
        IAsyncAccountLifecycleClient? accountLifecycleClient,
        Security.RelayInstallationEnrollment? enrollment,
        Dalrotix.License.Abstractions.Account.LicenseValidationRequest? licenseRequest,
        bool deactivateLicense,
        Func<CancellationToken, Task> clearLocal,
        CancellationToken cancellationToken) =>
        RunAsync(coordinator, enrollmentClient, accountLifecycleClient, enrollment,
            licenseRequest, deactivateLicense,
            accountLifecycleClient is not null, clearLocal, cancellationToken);

    private static async Task<RemoteAccountLifecycleResult> RunAsync(
        Dalrotix.WebsiteAuditor.Abstractions.Relay.IDesktopRelaySessionCoordinator? coordinator,
        IRelayInstallationEnrollmentClient? enrollmentClient,
        IAsyncAccountLifecycleClient? accountLifecycleClient,
        Security.RelayInstallationEnrollment? enrollment,
        Dalrotix.License.Abstractions.Account.LicenseValidationRequest? licenseRequest,
        bool deactivateLicense,
        bool logoutAccount,
        Func<CancellationToken, Task> clearLocal,
        CancellationToken cancellationToken)
    {
        // Every flag starts false, so a step that is skipped counts as having succeeded.
        var sessionStopFailed = false;
        var retirementFailed = false;
        var deactivationFailed = false;
        var accountLogoutFailed = false;

        try {
            if (coordinator is not null) {
                try {
                    // Cancellation is caught here as well and recorded as a stop failure, so the
                    // later steps still run.
                    await coordinator.StopAndDrainAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Ex) {
                    sessionStopFailed = true;
                }
            }

            if (enrollment is not null) {
                // A missing client counts as a retirement failure. The helper catches its own
                // exceptions, so this step never throws.
                retirementFailed = enrollmentClient is null ||
                    !await RetireDespiteCancellationAsync(enrollmentClient, enrollment.Credential, cancellationToken)
                        .ConfigureAwait(false);
            }

            if (deactivateLicense) {
                // Deactivation requested without a client is recorded as a failure rather than
                // skipped.
                if (enrollmentClient is null) {
                    deactivationFailed = true;
                }
                else {
                    try {
                        deactivationFailed = !await enrollmentClient
                            .DeactivateLicenseAsync(licenseRequest, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Ex) {
                        deactivationFailed = true;
                    }
                }
            }
            // Callers set logoutAccount only when accountLifecycleClient is not null, so this call
            // has a client.
            if (logoutAccount) {
                try {
                    accountLogoutFailed = !await accountLifecycleClient
                        .LogoutAccountAsync(licenseRequest, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Ex) {
                    accountLogoutFailed = true;
                }
            }
        }
        finally {
            // Runs even when an earlier step throws. It uses CancellationToken.None so a cancelled
            // caller cannot skip local cleanup. If clearLocal itself throws, no result is
            // returned.
            await clearLocal(CancellationToken.None).ConfigureAwait(false);
        }
        return new RemoteAccountLifecycleResult(
            retirementFailed, deactivationFailed, accountLogoutFailed,
            sessionStopFailed);
    }

    private static async Task<bool> RetireDespiteCancellationAsync(
        IRelayInstallationEnrollmentClient enrollmentClient,
        string credential,
        CancellationToken cancellationToken)
    {
        // If the caller's token is already cancelled, a new source that cancels after 10 seconds
        // replaces it, so the retirement call still gets a chance to run. Otherwise the caller's
        // token is used, and fallback stays null.
        using var fallback = cancellationToken.IsCancellationRequested
            ? new CancellationTokenSource(CancelledRetirementTimeout)
            : null;
        try {
            var result = await enrollmentClient.RetireAsync(credential,
                fallback?.Token ?? cancellationToken).ConfigureAwait(false);
            // Only Unauthorized (credential rejected) and Failed count as failure. Any other revocation result counts as
            // retired.
            return result is not (RelayInstallationRevocationResult.Unauthorized
                or RelayInstallationRevocationResult.Failed);
        }
        catch (Ex) {
            // Any exception, including one from the 10-second timeout, means the credential was
            // not retired.
            return false;
        }
    }
}
