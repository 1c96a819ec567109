using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Configuration;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Account;
using Settings = Dalrotix.Configuration.Settings;

namespace Dalrotix.Core.Security
{
    /// <summary>
    /// Keeps this machine enrolled as a relay installation, so the MCP control plane can see it at all.
    ///
    /// <para>
    /// The control plane routes to a relay installation by its OWN id, which is stored in this machine's settings.
    /// </para>
    ///
    /// <para>
    /// The issued generation is only committed when the write landed, so a rejected identity never persists. If the write fails,
    /// the issued credential is handed straight back to the Licence Portal (retire / revoke) rather than orphaned; should that also
    /// fail it is left live server-side and is never retried.
    /// </para>
    /// </summary>
    public sealed class RelayInstallationSelfEnrollmentService
    {
        /// <summary>
        /// Twelve failed attempts in a row raise the escalation log; at the default five-minute
        /// retry interval that is about an hour of failures.
        /// </summary>
        private const int ConsecutiveFailuresBeforeEscalation = 12;

        internal const string EnrolmentFailingTemplate =
            "This machine has failed to enrol a relay installation {FailureCount} times in a row (last outcome {Outcome}); it will not appear in the MCP control plane until this clears";

        /// <summary>
        /// Renewal starts once the enrolment has this long or less left before it expires; until
        /// then the stored enrolment is returned untouched.
        /// </summary>
        public static readonly TimeSpan DefaultRenewalWindow = TimeSpan.FromDays(14);

        /// <summary>
        /// The minimum gap between network attempts, claimed before each call so a failing portal
        /// is asked at most once per interval.
        /// </summary>
        public static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromMinutes(5);

        private readonly RelayInstallationEnrollmentStore _store;
        private readonly IRelayInstallationEnrollmentClient _client;
        private readonly SettingsHelper _settingsHelper;
        private readonly Serilog.ILogger _logger;
        private readonly Func<DateTimeOffset> _now;
        private readonly TimeSpan _renewalWindow;
        private readonly TimeSpan _retryInterval;

        /// <summary>
        /// Serialises EnsureAsync so two callers can never issue and commit competing generations
        /// at the same time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// MinValue lets the very first call go straight to the portal.
        /// </summary>
        private DateTimeOffset _nextAttemptUtc = DateTimeOffset.MinValue;
        private int _consecutiveFailures;

        public RelayInstallationSelfEnrollmentService(
            RelayInstallationEnrollmentStore store,
            IRelayInstallationEnrollmentClient client,
            SettingsHelper settingsHelper,
            Serilog.ILogger logger = null,
            Func<DateTimeOffset> now = null,
            TimeSpan? renewalWindow = null,
            TimeSpan? retryInterval = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _settingsHelper = settingsHelper ?? throw new ArgumentNullException(nameof(settingsHelper));
            _logger = logger?.ForContext("SourceContext", nameof(RelayInstallationSelfEnrollmentService));
            _now = now ?? (static () => DateTimeOffset.UtcNow);
            _renewalWindow = renewalWindow ?? DefaultRenewalWindow;
            _retryInterval = retryInterval ?? DefaultRetryInterval;
        }

        /// <summary>
        /// Returns a usable enrolment, retrying while one is needed.
        /// </summary>
        public async Task<RelayInstallationEnrollment> EnsureAsync(CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await EnsureCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task<RelayInstallationEnrollment> EnsureCoreAsync(CancellationToken cancellationToken)
        {
            // The store version is read right after loading so SaveAsync can refuse the write if
            // the stored enrolment changed in between.
            var loaded = _store.LoadAsync(cancellationToken).ConfigureAwait(false);
            var current = await loaded;
            var expectedVersion = _store.CurrentVersion;

            // Never enrol from an arbitrary id: a guess would name somebody else's subscription.
            var settings = _settingsHelper.Settings;
            var userId = settings.UserId ?? 0;
            var subscriptionLicenseId = settings.SubscriptionLicenseId ?? 0;
            var machineId = settings.MachineId;
            if (userId <= 0 || subscriptionLicenseId <= 0 || string.IsNullOrWhiteSpace(machineId))
            {
                return current;
            }

            var now = _now();
            // Example: with a 14-day window, an enrolment expiring in 20 days is returned as is,
            // while one expiring in 10 days goes on to renewal.
            if (current != null && current.ExpiresAt - now > _renewalWindow)
            {
                return current;
            }

            // Inside the retry interval the current enrolment, which may be null or close to
            // expiry, is returned without contacting the portal.
            if (now < _nextAttemptUtc)
            {
                return current;
            }

            // The window is claimed before the network call, so a failed or thrown attempt still waits a full retry interval.
            _nextAttemptUtc = now + _retryInterval;

            // The held credential, or null when none is stored, goes with the request, so the
            // portal can rotate an existing installation instead of creating a new one.
            var issuing = _client.IssueAsync(userId, subscriptionLicenseId, machineId, current?.Credential, cancellationToken).ConfigureAwait(false);
            var response = await issuing;

            if (response.Outcome != RelayInstallationIssueOutcome.Issued)
            {
                // A rejected credential clears local state and returns null without counting as a
                // failure; with nothing stored, a rejection is recorded as an ordinary failure.
                if (response.Outcome == RelayInstallationIssueOutcome.CredentialRejected && current != null)
                {
                    _logger?.Warning("The relay installation credential was rejected; clearing local enrollment");
                    await _store.CredentialRejectedAsync(cancellationToken).ConfigureAwait(false);
                    return null;
                }

                RecordFailure(response.Outcome);
                return current;
            }

            var issued = response.Credential;
            // This decides the compensation route: retire a whole installation, or revoke only the
            // generation that was just issued.
            var isNewInstallation = current == null || !string.Equals(issued.RelayInstallationId, current.RelayInstallationId, StringComparison.Ordinal);

            var committed = false;
            try
            {
                var enrollment = new RelayInstallationEnrollment(
                    issued.RelayInstallationId, issued.CredentialId, issued.Credential, userId, issued.Generation, issued.ExpiresAt);

                // A response that does not continue from the installation this machine already has must not be persisted;
                // it is handed back instead.
                if (!MatchesRequest(current, enrollment, now))
                {
                    _logger?.Warning("The issued enrollment did not match what was asked for");
                    await CompensateAsync(isNewInstallation, issued).ConfigureAwait(false);
                    return current;
                }

                // The save is conditional on expectedVersion, so a concurrent change to the store
                // makes it return false rather than overwrite.
                var committing = _store.SaveAsync(enrollment, expectedVersion, _ => { }, cancellationToken).ConfigureAwait(false);
                if (!await committing)
                {
                    // Nothing was persisted, so the issued credential is handed back rather than left orphaned.
                    _logger?.Warning("Could not commit the issued enrollment; revoking it server-side");
                    await CompensateAsync(isNewInstallation, issued).ConfigureAwait(false);

                    return current;
                }

                // Set only after the save succeeds, so the catch below never hands back a
                // credential that is already persisted.
                committed = true;
                // The failure streak is reset only by a committed enrolment; a mismatch or a
                // failed save leaves the count where it was.
                _consecutiveFailures = 0;
                _logger?.Information("Relay installation {RelayInstallationId} is enrolled at generation {Generation}", enrollment.RelayInstallationId, enrollment.Generation);

                return enrollment;
            }
            catch
            {
                // Any exception before the commit, including cancellation, hands the issued
                // credential back before rethrowing.
                if (!committed)
                {
                    await CompensateAsync(isNewInstallation, issued).ConfigureAwait(false);
                }

                throw;
            }
        }

        private void RecordFailure(RelayInstallationIssueOutcome outcome)
        {
            _consecutiveFailures++;

            // This is the "machine can never show up" alert, so it states the operator consequence rather than just the transport detail,
            // and only once per outage. A NotFound answer is only ever a warning.
            if (_consecutiveFailures == ConsecutiveFailuresBeforeEscalation)
            {
                if (outcome == RelayInstallationIssueOutcome.NotFound)
                {
                    _logger?.Warning(EnrolmentFailingTemplate, _consecutiveFailures, outcome);
                }
                else
                {
                    _logger?.Error(EnrolmentFailingTemplate, _consecutiveFailures, outcome);
                }
            }
            else
            {
                _logger?.Information("Relay installation enrollment not obtained ({Outcome}); will retry", outcome);
            }
        }

        /// <summary>
        /// A rotation must keep the installation id and user and move up exactly one generation; a
        /// fresh enrolment must start at generation 1. Example: stored generation 4 accepts only 5.
        /// </summary>
        private static bool MatchesRequest(RelayInstallationEnrollment current, RelayInstallationEnrollment issued, DateTimeOffset now)
        {
            if (!issued.IsValid(now))
            {
                return false;
            }

            if (current != null)
            {
                return string.Equals(issued.RelayInstallationId, current.RelayInstallationId, StringComparison.Ordinal)
                    && issued.Generation == current.Generation + 1
                    && issued.UserId == current.UserId;
            }

            // A response that has already expired, or is otherwise invalid at now, is rejected
            // before these checks.
            return issued.Generation == 1;
        }

        /// <summary>
        /// Hands a success back when the response could not be persisted, so the portal does not keep holding a
        /// credential the machine will never show up under. A brand new installation is retired outright, since
        /// we hold its only credential; on a rotation only the generation that was just issued is revoked, using the
        /// credential from that very response rather than the one on disk.
        /// </summary>
        private async Task CompensateAsync(bool isNewInstallation, RelayInstallationCredentialResponse issued)
        {
            // Without a credential the portal cannot be asked to retire or revoke, so the
            // installation stays live server-side.
            if (string.IsNullOrWhiteSpace(issued.Credential))
            {
                _logger?.Error("Relay installation {RelayInstallationId} was issued without a usable credential; it cannot be handed back", issued.RelayInstallationId);
                return;
            }

            var operation = isNewInstallation ? "retire" : "revoke-issued-generation";
            try
            {
                // CancellationToken.None keeps the hand-back running even when the caller's token
                // has already been cancelled.
                var revocation = isNewInstallation
                    ? _client.RetireAsync(issued.Credential, CancellationToken.None).ConfigureAwait(false)
                    : _client.RevokeIssuedGenerationAsync(issued.Credential, CancellationToken.None).ConfigureAwait(false);

                var outcome = await revocation;
                // AlreadyAbsent counts as success, because the credential ends up dead either way.
                var handedBackCleanly = outcome == RelayInstallationRevocationResult.Revoked
                    || outcome == RelayInstallationRevocationResult.AlreadyAbsent;

                if (!handedBackCleanly)
                {
                    _logger?.Error("{Operation} returned {Result} for relay installation {RelayInstallationId} credential {CredentialId}; it is live server-side and will not be retried",
                        operation, outcome, issued.RelayInstallationId, issued.CredentialId);
                }
            }
            catch
            {
                // The compensation is itself a network call; its failure is logged, not rethrown.
                _logger?.Error("{Operation} threw for relay installation {RelayInstallationId} credential {CredentialId}; it is live server-side and will not be retried",
                    operation, issued.RelayInstallationId, issued.CredentialId);
            }
        }
    }
}
