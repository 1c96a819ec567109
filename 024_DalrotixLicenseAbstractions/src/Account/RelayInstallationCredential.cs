/*
 * Describes how a relay installation credential is issued or revoked. RelayInstallationIssueResult
 * pairs an outcome with a credential, and its factory methods set the credential only for Issued
 * and leave it null otherwise. The response class carries the issued credential with its
 * generation and expiry, and a separate enum reports revocation results.
 */
namespace Dalrotix.License.Abstractions.Account;

public sealed record RelayInstallationIssueResult(
    RelayInstallationIssueOutcome Outcome,
    RelayInstallationCredentialResponse? Credential)
{
    /// <summary>
    /// Only this factory sets Credential, and the others pass null.
    /// </summary>
    public static RelayInstallationIssueResult Issued(RelayInstallationCredentialResponse credential)
        => new(RelayInstallationIssueOutcome.Issued, credential);

    public static RelayInstallationIssueResult CredentialRejected()
        => new(RelayInstallationIssueOutcome.CredentialRejected, null);

    public static RelayInstallationIssueResult Denied()
        => new(RelayInstallationIssueOutcome.Denied, null);

    public static RelayInstallationIssueResult TransientFailure()
        => new(RelayInstallationIssueOutcome.TransientFailure, null);
}

public enum RelayInstallationIssueOutcome
{
    Issued,
    CredentialRejected,
    Denied,
    TransientFailure,
    /// <summary>The portal does not know the account or machine.</summary>
    NotFound,
}

public sealed class RelayInstallationCredentialResponse
{
    /// <summary>
    /// The string members default to empty rather than null.
    /// </summary>
    public string RelayInstallationId { get; set; } = string.Empty;

    public string CredentialId { get; set; } = string.Empty;

    public string Credential { get; set; } = string.Empty;

    public int Generation { get; set; }

    public System.DateTimeOffset ExpiresAt { get; set; }
}

public enum RelayInstallationRevocationResult
{
    Revoked,
    AlreadyAbsent,
    Unauthorized,
    Failed,
}
