/*
 * Async contracts for ending an account session and for managing relay installation credentials,
 * which covers issuing them for a user's license on a machine, retiring or revoking them, and
 * deactivating a license.
 */
using Dalrotix.License.Abstractions.Account;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.License.Abstractions.Server;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.License.Abstractions.Updates;
using Dalrotix.License.Abstractions.WebsiteAudit;

namespace Dalrotix.License.Abstractions;

public interface IAsyncAccountLifecycleClient
{
    Task<bool> LogoutAccountAsync(
        LicenseValidationRequest request,
        CancellationToken cancellationToken = default
    );
}

public interface IRelayInstallationEnrollmentClient
{
    /// <summary>
    /// currentCredential may be null, and the outcome of the result tells whether a new credential
    /// came back.
    /// </summary>
    Task<RelayInstallationIssueResult> IssueAsync(
        int userId,
        int subscriptionLicenseId,
        string machineId,
        string? currentCredential,
        CancellationToken cancellationToken = default);

    Task<RelayInstallationRevocationResult> RetireAsync(
        string credential,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the credential as it was issued, kept apart from RetireAsync, and reports the same
    /// revocation outcomes.
    /// </summary>
    Task<RelayInstallationRevocationResult> RevokeIssuedGenerationAsync(
        string issuedCredential,
        CancellationToken cancellationToken = default);

    Task<bool> DeactivateLicenseAsync(LicenseValidationRequest request, CancellationToken cancellationToken = default);
}
