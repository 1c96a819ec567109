/*
 * Keeps one relay installation enrollment in the single-row Settings table, storing it in
 * protected form together with its installation ID, generation and a version counter that each
 * successful write raises by one. Every public operation takes the instance gate and then the
 * shared SettingsHelper.RowWriteGate, reloads the row, and writes with an UPDATE whose WHERE
 * clause requires the whole row to still equal what was read, so the version works as an
 * optimistic-concurrency token. After each write the row is reloaded and compared field by field,
 * and only that reloaded row is placed in the cache. If a save cannot be verified, a compensating
 * write puts back the previous contents under a further version. When loading finds enrollment
 * columns that fail validation, it clears them.
 */
using Dalrotix.Configuration;
using Dalrotix.License.Abstractions;
using System.Runtime.ExceptionServices;

namespace Dalrotix.Core.Security;

public sealed partial class RelayInstallationEnrollmentStore
{
    /// <summary>
    /// Source of the row: Reload reads the database, Update runs the guarded SQL, and ReplaceCached
    /// refreshes the cached copy after a verified write.
    /// </summary>
    private readonly SettingsHelper _settingsHelper;
    /// <summary>
    /// Turns an enrollment into the stored ProtectedRelayInstallationEnrollment string and back
    /// again. Validate treats a failed decode as "no enrollment".
    /// </summary>
    private readonly RelayInstallationEnrollmentProtector _protector;
    /// <summary>
    /// Optional callbacks awaited at fixed points: before a clear writes, and between the commit
    /// and the verifying Reload of a save or a clear. An exception from one of them propagates like
    /// any other failure at that step.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _beforeClearPersistence;
    private readonly Func<CancellationToken, Task>? _afterSaveCommitBeforeVerification;
    private readonly Func<CancellationToken, Task>? _afterClearCommitBeforeVerification;
    /// <summary>
    /// Serialises this instance's operations. It is always taken before the shared RowWriteGate and
    /// released after it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RelayInstallationEnrollmentStore(
        SettingsHelper settingsHelper,
        RelayInstallationEnrollmentProtector protector)
        : this(settingsHelper, protector, null, null, null)
    {
    }

    /// <summary>
    /// Lets code in the same assembly supply the three callbacks. The public constructor passes
    /// null for all of them, so a plain instance never pauses between commit and verification.
    /// </summary>
    internal RelayInstallationEnrollmentStore(
        SettingsHelper settingsHelper,
        RelayInstallationEnrollmentProtector protector,
        Func<CancellationToken, Task>? beforeClearPersistence,
        Func<CancellationToken, Task>? afterSaveCommitBeforeVerification = null,
        Func<CancellationToken, Task>? afterClearCommitBeforeVerification = null)
    {
        _settingsHelper = settingsHelper;
        _protector = protector;
        _beforeClearPersistence = beforeClearPersistence;
        _afterSaveCommitBeforeVerification = afterSaveCommitBeforeVerification;
        _afterClearCommitBeforeVerification = afterClearCommitBeforeVerification;
    }

    /// <summary>
    /// Reads the cached Settings without taking either gate, so the value may lag the database
    /// until one of the methods here calls ReplaceCached. SaveAsync only writes when its
    /// expectedVersion equals the freshly reloaded version.
    /// </summary>
    public long CurrentVersion => _settingsHelper.Settings.RelayEnrollmentVersion;

    public async Task<RelayInstallationEnrollment?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // All three public methods take _gate first and RowWriteGate second, and release them in
        // reverse. Two callers therefore can never each hold one gate while waiting for the other.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Set only once RowWriteGate has been acquired. If its WaitAsync is cancelled, the finally
        // block must not release a slot that belongs to another holder.
        bool rowWriteGateHeld = false;
        try
        {
            await SettingsHelper.RowWriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            rowWriteGateHeld = true;
            var row = _settingsHelper.Reload();
            // Validate returns the decoded enrollment only when it decodes, is still valid now,
            // and agrees with the row's installation ID, generation and UserId.
            var valid = Validate(row);
            if (valid is not null)
            {
                _settingsHelper.ReplaceCached(row);
                return valid;
            }

            // A row with some enrollment column set that still failed validation, for example an
            // enrollment that has expired, is wiped. The account fields are kept and the version
            // is bumped by one.
            if (HasPersistedEnrollment(row))
            {
                // ClearCoreAsync caches the cleared row itself. It throws if the row changed since
                // the Reload, so the method returns null only when nothing was left to clear or
                // the clear was verified.
                await ClearCoreAsync(row, clearAccount: false, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _settingsHelper.ReplaceCached(row);
            }

            return null;
        }
        finally
        {
            if (rowWriteGateHeld)
            {
                SettingsHelper.RowWriteGate.Release();
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes a new or continued enrollment only when the row's version equals expectedVersion and
    /// CanReplace accepts it. A lost race returns false, while a commit that fails verification is
    /// undone and then rethrown.
    /// </summary>
    public async Task<bool> SaveAsync(
        RelayInstallationEnrollment enrollment,
        long expectedVersion,
        Action<Settings> updateAccount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(enrollment);
        ArgumentNullException.ThrowIfNull(updateAccount);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool rowWriteGateHeld = false;
        try
        {
            await SettingsHelper.RowWriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            rowWriteGateHeld = true;
            var current = _settingsHelper.Reload();
            var currentValid = Validate(current);
            // Continue means the row already holds a valid enrollment for the same installation
            // ID. The UPDATE then demands the old enrollment columns unchanged; otherwise it
            // demands all three to be NULL.
            bool isContinue = currentValid is not null
                && string.Equals(currentValid.RelayInstallationId, enrollment.RelayInstallationId, StringComparison.Ordinal);
            // Checked against the reloaded row before any SQL runs. A stale expectedVersion or a
            // disallowed generation ends the call with false and leaves the row untouched.
            if (current.RelayEnrollmentVersion != expectedVersion || !CanReplace(currentValid, enrollment))
            {
                return false;
            }

            // Protecting before anything is written means a failure here leaves the database and
            // cache as they were.
            var protectedValue = _protector.Protect(enrollment);
            // Only the account columns are carried over from the current row. The enrollment
            // columns start unset and are filled in after updateAccount runs, so the callback
            // cannot choose them.
            var updated = new Settings
            {
                UserId = current.UserId,
                SubscriptionLicenseId = current.SubscriptionLicenseId,
                LicenseType = current.LicenseType,
                LicenseExpiryDate = current.LicenseExpiryDate,
                LicenseChecked = current.LicenseChecked,
                LicenseServerConnectionFailed = current.LicenseServerConnectionFailed,
                LicenseCheckFailed = current.LicenseCheckFailed,
                LicenseCheckedFailedReason = current.LicenseCheckedFailedReason,
                UserAlreadyHadTrial = current.UserAlreadyHadTrial,
                Email = current.Email,
                LicenseOwnerEmail = current.LicenseOwnerEmail,
                FirstName = current.FirstName,
                LastName = current.LastName,
                MachineId = current.MachineId,
                MachineName = current.MachineName,
                RelaySubdomain = current.RelaySubdomain
            };
            // updateAccount edits the copy only; nothing reaches the database until the guarded
            // UPDATE below.
            updateAccount(updated);
            // These assignments run after the callback, so every successful save stores the
            // enrollment's UserId, a NULL RelaySubdomain, both failure flags false and no failure
            // reason, whatever updateAccount set.
            updated.UserId = enrollment.UserId;
            updated.RelaySubdomain = null;
            updated.LicenseServerConnectionFailed = false;
            updated.LicenseCheckFailed = false;
            updated.LicenseCheckedFailedReason = null;
            // checked makes an expectedVersion of long.MaxValue throw OverflowException before
            // anything is written, instead of wrapping negative.
            long newVersion = checked(expectedVersion + 1);
            updated.ProtectedRelayInstallationEnrollment = protectedValue;
            updated.RelayInstallationId = enrollment.RelayInstallationId;
            updated.RelayInstallationGeneration = enrollment.Generation;
            updated.RelayEnrollmentVersion = newVersion;
            // The committed copy supplies both the SET values and the snapshot that the
            // post-commit verification and any restore compare against.
            var committed = CopySecuritySnapshot(updated);

            // Each WHERE term compares a column with the reloaded row. IS treats two NULLs as
            // equal, IFNULL(...,0) lets a NULL flag match false, and julianday compares the expiry
            // as an instant rather than as text. The COUNT(*) = 1 term makes a table with zero or
            // several rows update nothing.
            int changed = _settingsHelper.Update(@"UPDATE Settings
SET UserId = @UserId,
    SubscriptionLicenseId = @SubscriptionLicenseId,
    LicenseType = @LicenseType,
    LicenseExpiryDate = @LicenseExpiryDate,
    LicenseChecked = @LicenseChecked,
    LicenseServerConnectionFailed = @LicenseServerConnectionFailed,
    LicenseCheckFailed = @LicenseCheckFailed,
    LicenseCheckedFailedReason = @LicenseCheckedFailedReason,
    UserAlreadyHadTrial = @UserAlreadyHadTrial,
    Email = @Email,
    LicenseOwnerEmail = @LicenseOwnerEmail,
    FirstName = @FirstName,
    LastName = @LastName,
    MachineId = @MachineId,
    MachineName = @MachineName,
    RelaySubdomain = @RelaySubdomain,
    ProtectedRelayInstallationEnrollment = @ProtectedEnrollment,
    RelayInstallationId = @RelayInstallationId,
    RelayInstallationGeneration = @Generation,
    RelayEnrollmentVersion = @NewVersion
WHERE (SELECT COUNT(*) FROM Settings) = 1
  AND IFNULL(RelayEnrollmentVersion, 0) = @ExpectedVersion
  AND UserId IS @ExpectedUserId
  AND SubscriptionLicenseId IS @ExpectedSubscriptionLicenseId
  AND IFNULL(LicenseType, 0) = @ExpectedLicenseType
  AND julianday(LicenseExpiryDate) IS julianday(@ExpectedLicenseExpiryDate)
  AND IFNULL(LicenseChecked, 0) = @ExpectedLicenseChecked
  AND IFNULL(LicenseServerConnectionFailed, 0) = @ExpectedLicenseServerConnectionFailed
  AND IFNULL(LicenseCheckFailed, 0) = @ExpectedLicenseCheckFailed
  AND LicenseCheckedFailedReason IS @ExpectedLicenseCheckedFailedReason
  AND UserAlreadyHadTrial IS @ExpectedUserAlreadyHadTrial
  AND Email IS @ExpectedEmail
  AND LicenseOwnerEmail IS @ExpectedLicenseOwnerEmail
  AND FirstName IS @ExpectedFirstName
  AND LastName IS @ExpectedLastName
  AND MachineId IS @ExpectedMachineId
  AND MachineName IS @ExpectedMachineName
  AND RelaySubdomain IS @ExpectedRelaySubdomain
  AND (
        (@IsContinue = 0
         AND ProtectedRelayInstallationEnrollment IS NULL
         AND RelayInstallationId IS NULL
         AND RelayInstallationGeneration IS NULL)
        OR
        (@IsContinue = 1
         AND ProtectedRelayInstallationEnrollment IS @ExpectedProtectedEnrollment
         AND RelayInstallationId IS @ExpectedRelayInstallationId
         AND RelayInstallationGeneration IS @ExpectedGeneration)
      );",
                new
                {
                    committed.UserId,
                    committed.SubscriptionLicenseId,
                    committed.LicenseType,
                    committed.LicenseExpiryDate,
                    committed.LicenseChecked,
                    committed.LicenseServerConnectionFailed,
                    committed.LicenseCheckFailed,
                    committed.LicenseCheckedFailedReason,
                    committed.UserAlreadyHadTrial,
                    committed.Email,
                    committed.LicenseOwnerEmail,
                    committed.FirstName,
                    committed.LastName,
                    committed.MachineId,
                    committed.MachineName,
                    committed.RelaySubdomain,
                    ProtectedEnrollment = committed.ProtectedRelayInstallationEnrollment,
                    committed.RelayInstallationId,
                    Generation = committed.RelayInstallationGeneration,
                    NewVersion = committed.RelayEnrollmentVersion,
                    ExpectedVersion = expectedVersion,
                    ExpectedUserId = current.UserId,
                    ExpectedSubscriptionLicenseId = current.SubscriptionLicenseId,
                    ExpectedLicenseType = current.LicenseType,
                    ExpectedLicenseExpiryDate = current.LicenseExpiryDate,
                    ExpectedLicenseChecked = current.LicenseChecked,
                    ExpectedLicenseServerConnectionFailed = current.LicenseServerConnectionFailed,
                    ExpectedLicenseCheckFailed = current.LicenseCheckFailed,
                    ExpectedLicenseCheckedFailedReason = current.LicenseCheckedFailedReason,
                    ExpectedUserAlreadyHadTrial = current.UserAlreadyHadTrial,
                    ExpectedEmail = current.Email,
                    ExpectedLicenseOwnerEmail = current.LicenseOwnerEmail,
                    ExpectedFirstName = current.FirstName,
                    ExpectedLastName = current.LastName,
                    ExpectedMachineId = current.MachineId,
                    ExpectedMachineName = current.MachineName,
                    ExpectedRelaySubdomain = current.RelaySubdomain,
                    IsContinue = isContinue ? 1 : 0,
                    ExpectedProtectedEnrollment = current.ProtectedRelayInstallationEnrollment,
                    ExpectedRelayInstallationId = current.RelayInstallationId,
                    ExpectedGeneration = current.RelayInstallationGeneration
                });
            // Zero rows means the row no longer equals what was read, or the table does not hold
            // exactly one row. That is reported as a lost race, the same as a version mismatch.
            if (changed == 0)
            {
                return false;
            }
            if (changed != 1)
            {
                throw new InvalidOperationException("Relay enrollment persistence did not update exactly one Settings row.");
            }

            // From here the new row is committed. Any exception up to the return, including one
            // from the callback or from Reload, leads to the restore below.
            try
            {
                if (_afterSaveCommitBeforeVerification is not null)
                {
                    await _afterSaveCommitBeforeVerification(cancellationToken).ConfigureAwait(false);
                }

                var verified = _settingsHelper.Reload();
                // Requires the stored value to decode back to an enrollment equal to the one given
                // and every column to equal the committed snapshot.
                if (!CommittedSnapshotMatches(verified, committed, enrollment))
                {
                    throw new InvalidOperationException("Relay enrollment persistence verification failed.");
                }

                _settingsHelper.ReplaceCached(verified);
                return true;
            }
            catch (Exception verificationFailure)
            {
                try
                {
                    // CancellationToken.None is passed so that a cancelled caller token, which may
                    // itself be the failure being handled, cannot stop the compensating write.
                    var restored = await RestoreSnapshotAsync(current, committed, CancellationToken.None).ConfigureAwait(false);
                    _settingsHelper.ReplaceCached(restored);
                }
                catch (Exception restoreFailure)
                {
                    // When the restore also fails, the cache is not replaced and the row's state
                    // is unknown. Both exceptions are surfaced together.
                    throw new AggregateException(
                        "Relay enrollment persistence verification and exact snapshot restoration both failed.",
                        verificationFailure,
                        restoreFailure);
                }

                // Rethrows the verification failure with its original stack trace after a
                // successful restore. The plain throw after it never runs; it is there because the
                // compiler does not treat Throw() as ending the block.
                ExceptionDispatchInfo.Capture(verificationFailure).Throw();
                throw;
            }
        }
        finally
        {
            if (rowWriteGateHeld)
            {
                SettingsHelper.RowWriteGate.Release();
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes the enrollment and, when clearAccount is true, also resets the account and license
    /// columns. Unlike SaveAsync, a row changed since the Reload makes this throw rather than
    /// return false.
    /// </summary>
    public async Task ClearAsync(bool clearAccount, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool rowWriteGateHeld = false;
        try
        {
            await SettingsHelper.RowWriteGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            rowWriteGateHeld = true;
            // The freshly reloaded row becomes the exact snapshot that the clear's WHERE clause
            // must match.
            await ClearCoreAsync(_settingsHelper.Reload(), clearAccount, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (rowWriteGateHeld)
            {
                SettingsHelper.RowWriteGate.Release();
            }
            _gate.Release();
        }
    }

    /// <summary>
    /// A rejected credential drops only the enrollment; the account fields stay as they are.
    /// </summary>
    public Task CredentialRejectedAsync(CancellationToken cancellationToken = default)
        => ClearAsync(clearAccount: false, cancellationToken);

    /// <summary>
    /// Callers must already hold both gates, and expected must be the row as last read. The method
    /// writes, verifies and caches, or throws; on a throw the cache is not updated.
    /// </summary>
    private async Task ClearCoreAsync(
        Settings expected,
        bool clearAccount,
        CancellationToken cancellationToken,
        bool runBeforeClearHook = true)
    {
        if (runBeforeClearHook && _beforeClearPersistence is not null)
        {
            await _beforeClearPersistence(cancellationToken).ConfigureAwait(false);
        }

        // With expected version 7, the cleared row is written with version 8. checked throws at
        // long.MaxValue instead of wrapping.
        long newVersion = checked(expected.RelayEnrollmentVersion + 1);
        // The three enrollment columns are always set to NULL. The CASE expressions reset the
        // account columns only when ClearAccount is 1. MachineId and MachineName are never changed
        // by this statement.
        int changed = _settingsHelper.Update(@"UPDATE Settings
SET UserId = CASE WHEN @ClearAccount = 1 THEN 0 ELSE UserId END,
    UserAlreadyHadTrial = CASE WHEN @ClearAccount = 1 THEN NULL ELSE UserAlreadyHadTrial END,
    Email = CASE WHEN @ClearAccount = 1 THEN NULL ELSE Email END,
    LicenseOwnerEmail = CASE WHEN @ClearAccount = 1 THEN NULL ELSE LicenseOwnerEmail END,
    FirstName = CASE WHEN @ClearAccount = 1 THEN NULL ELSE FirstName END,
    LastName = CASE WHEN @ClearAccount = 1 THEN NULL ELSE LastName END,
    LicenseType = CASE WHEN @ClearAccount = 1 THEN 0 ELSE LicenseType END,
    SubscriptionLicenseId = CASE WHEN @ClearAccount = 1 THEN NULL ELSE SubscriptionLicenseId END,
    LicenseExpiryDate = CASE WHEN @ClearAccount = 1 THEN NULL ELSE LicenseExpiryDate END,
    LicenseChecked = CASE WHEN @ClearAccount = 1 THEN 0 ELSE LicenseChecked END,
    LicenseServerConnectionFailed = CASE WHEN @ClearAccount = 1 THEN 0 ELSE LicenseServerConnectionFailed END,
    LicenseCheckFailed = CASE WHEN @ClearAccount = 1 THEN 0 ELSE LicenseCheckFailed END,
    LicenseCheckedFailedReason = CASE WHEN @ClearAccount = 1 THEN NULL ELSE LicenseCheckedFailedReason END,
    RelaySubdomain = CASE WHEN @ClearAccount = 1 THEN NULL ELSE RelaySubdomain END,
    ProtectedRelayInstallationEnrollment = NULL,
    RelayInstallationId = NULL,
    RelayInstallationGeneration = NULL,
    RelayEnrollmentVersion = @NewVersion
WHERE (SELECT COUNT(*) FROM Settings) = 1
  AND IFNULL(RelayEnrollmentVersion, 0) = @ExpectedVersion
  AND UserId IS @ExpectedUserId
  AND SubscriptionLicenseId IS @ExpectedSubscriptionLicenseId
  AND IFNULL(LicenseType, 0) = @ExpectedLicenseType
  AND julianday(LicenseExpiryDate) IS julianday(@ExpectedLicenseExpiryDate)
  AND IFNULL(LicenseChecked, 0) = @ExpectedLicenseChecked
  AND IFNULL(LicenseServerConnectionFailed, 0) = @ExpectedLicenseServerConnectionFailed
  AND IFNULL(LicenseCheckFailed, 0) = @ExpectedLicenseCheckFailed
  AND LicenseCheckedFailedReason IS @ExpectedLicenseCheckedFailedReason
  AND UserAlreadyHadTrial IS @ExpectedUserAlreadyHadTrial
  AND Email IS @ExpectedEmail
  AND LicenseOwnerEmail IS @ExpectedLicenseOwnerEmail
  AND FirstName IS @ExpectedFirstName
  AND LastName IS @ExpectedLastName
  AND MachineId IS @ExpectedMachineId
  AND MachineName IS @ExpectedMachineName
  AND RelaySubdomain IS @ExpectedRelaySubdomain
  AND ProtectedRelayInstallationEnrollment IS @ExpectedProtectedEnrollment
  AND RelayInstallationId IS @ExpectedRelayInstallationId
  AND RelayInstallationGeneration IS @ExpectedGeneration;",
            new
            {
                ClearAccount = clearAccount ? 1 : 0,
                NewVersion = newVersion,
                ExpectedVersion = expected.RelayEnrollmentVersion,
                ExpectedUserId = expected.UserId,
                ExpectedSubscriptionLicenseId = expected.SubscriptionLicenseId,
                ExpectedLicenseType = expected.LicenseType,
                ExpectedLicenseExpiryDate = expected.LicenseExpiryDate,
                ExpectedLicenseChecked = expected.LicenseChecked,
                ExpectedLicenseServerConnectionFailed = expected.LicenseServerConnectionFailed,
                ExpectedLicenseCheckFailed = expected.LicenseCheckFailed,
                ExpectedLicenseCheckedFailedReason = expected.LicenseCheckedFailedReason,
                ExpectedUserAlreadyHadTrial = expected.UserAlreadyHadTrial,
                ExpectedEmail = expected.Email,
                ExpectedLicenseOwnerEmail = expected.LicenseOwnerEmail,
                ExpectedFirstName = expected.FirstName,
                ExpectedLastName = expected.LastName,
                ExpectedMachineId = expected.MachineId,
                ExpectedMachineName = expected.MachineName,
                ExpectedRelaySubdomain = expected.RelaySubdomain,
                ExpectedProtectedEnrollment = expected.ProtectedRelayInstallationEnrollment,
                ExpectedRelayInstallationId = expected.RelayInstallationId,
                ExpectedGeneration = expected.RelayInstallationGeneration
            });

        // Zero rows, meaning the row changed after the Reload or the table does not hold one row,
        // is an error here and not a false result.
        if (changed != 1)
        {
            throw new InvalidOperationException("Relay enrollment clear did not update exactly one Settings row.");
        }

        // If this callback throws, the clear has already been committed, but the cache still holds
        // the old row.
        if (_afterClearCommitBeforeVerification is not null)
        {
            await _afterClearCommitBeforeVerification(cancellationToken).ConfigureAwait(false);
        }

        var verified = _settingsHelper.Reload();
        // Builds what the row must look like after the clear by applying the same resets as the
        // SQL to the pre-clear snapshot. Any change to the SET list must be mirrored here or
        // verification fails.
        var expectedAfterClear = CopySecuritySnapshot(expected);
        if (clearAccount)
        {
            expectedAfterClear.UserId = 0;
            expectedAfterClear.UserAlreadyHadTrial = null;
            expectedAfterClear.Email = null;
            expectedAfterClear.LicenseOwnerEmail = null;
            expectedAfterClear.FirstName = null;
            expectedAfterClear.LastName = null;
            expectedAfterClear.SubscriptionLicenseId = null;
            // The SQL writes 0 for LicenseType while this expects LicenseType.None. Verification
            // only passes if the reloaded row compares equal to that value.
            expectedAfterClear.LicenseType = LicenseType.None;
            expectedAfterClear.LicenseExpiryDate = null;
            expectedAfterClear.LicenseChecked = false;
            expectedAfterClear.LicenseServerConnectionFailed = false;
            expectedAfterClear.LicenseCheckFailed = false;
            expectedAfterClear.LicenseCheckedFailedReason = null;
            expectedAfterClear.RelaySubdomain = null;
        }
        expectedAfterClear.ProtectedRelayInstallationEnrollment = null;
        expectedAfterClear.RelayInstallationId = null;
        expectedAfterClear.RelayInstallationGeneration = null;
        expectedAfterClear.RelayEnrollmentVersion = newVersion;
        // Compares every written column, so a row that differs in any field, the version included,
        // aborts the call before the cache is touched.
        if (!SecuritySnapshotMatches(verified, expectedAfterClear))
        {
            throw new InvalidOperationException("Relay enrollment clear verification failed.");
        }

        _settingsHelper.ReplaceCached(verified);
    }

    /// <summary>
    /// Puts the pre-save contents back only if the row still equals exactly what the failed save
    /// committed. Otherwise it throws instead of overwriting a later change.
    /// </summary>
    private async Task<Settings> RestoreSnapshotAsync(
        Settings previous,
        Settings committed,
        CancellationToken cancellationToken)
    {
        var restored = CopySecuritySnapshot(previous);
        // The version keeps rising instead of going back. A save from version 4 commits 5, and the
        // restore writes 6 with the old contents, so a caller still holding 4 or 5 cannot save
        // over it.
        restored.RelayEnrollmentVersion = checked(committed.RelayEnrollmentVersion + 1);

        // Guarded by the committed snapshot instead of the previous row. This UPDATE changes
        // nothing if anything wrote to the row after the save committed.
        int changed = _settingsHelper.Update(@"UPDATE Settings
SET UserId = @UserId,
    SubscriptionLicenseId = @SubscriptionLicenseId,
    LicenseType = @LicenseType,
    LicenseExpiryDate = @LicenseExpiryDate,
    LicenseChecked = @LicenseChecked,
    LicenseServerConnectionFailed = @LicenseServerConnectionFailed,
    LicenseCheckFailed = @LicenseCheckFailed,
    LicenseCheckedFailedReason = @LicenseCheckedFailedReason,
    UserAlreadyHadTrial = @UserAlreadyHadTrial,
    Email = @Email,
    LicenseOwnerEmail = @LicenseOwnerEmail,
    FirstName = @FirstName,
    LastName = @LastName,
    MachineId = @MachineId,
    MachineName = @MachineName,
    RelaySubdomain = @RelaySubdomain,
    ProtectedRelayInstallationEnrollment = @ProtectedEnrollment,
    RelayInstallationId = @RelayInstallationId,
    RelayInstallationGeneration = @Generation,
    RelayEnrollmentVersion = @RestoredVersion
WHERE (SELECT COUNT(*) FROM Settings) = 1
  AND IFNULL(RelayEnrollmentVersion, 0) = @CommittedVersion
  AND UserId IS @CommittedUserId
  AND SubscriptionLicenseId IS @CommittedSubscriptionLicenseId
  AND IFNULL(LicenseType, 0) = @CommittedLicenseType
  AND julianday(LicenseExpiryDate) IS julianday(@CommittedLicenseExpiryDate)
  AND IFNULL(LicenseChecked, 0) = @CommittedLicenseChecked
  AND IFNULL(LicenseServerConnectionFailed, 0) = @CommittedLicenseServerConnectionFailed
  AND IFNULL(LicenseCheckFailed, 0) = @CommittedLicenseCheckFailed
  AND LicenseCheckedFailedReason IS @CommittedLicenseCheckedFailedReason
  AND UserAlreadyHadTrial IS @CommittedUserAlreadyHadTrial
  AND Email IS @CommittedEmail
  AND LicenseOwnerEmail IS @CommittedLicenseOwnerEmail
  AND FirstName IS @CommittedFirstName
  AND LastName IS @CommittedLastName
  AND MachineId IS @CommittedMachineId
  AND MachineName IS @CommittedMachineName
  AND RelaySubdomain IS @CommittedRelaySubdomain
  AND ProtectedRelayInstallationEnrollment IS @CommittedProtectedEnrollment
  AND RelayInstallationId IS @CommittedRelayInstallationId
  AND RelayInstallationGeneration IS @CommittedGeneration;",
            new
            {
                restored.UserId,
                restored.SubscriptionLicenseId,
                restored.LicenseType,
                restored.LicenseExpiryDate,
                restored.LicenseChecked,
                restored.LicenseServerConnectionFailed,
                restored.LicenseCheckFailed,
                restored.LicenseCheckedFailedReason,
                restored.UserAlreadyHadTrial,
                restored.Email,
                restored.LicenseOwnerEmail,
                restored.FirstName,
                restored.LastName,
                restored.MachineId,
                restored.MachineName,
                restored.RelaySubdomain,
                ProtectedEnrollment = restored.ProtectedRelayInstallationEnrollment,
                restored.RelayInstallationId,
                Generation = restored.RelayInstallationGeneration,
                RestoredVersion = restored.RelayEnrollmentVersion,
                CommittedVersion = committed.RelayEnrollmentVersion,
                CommittedUserId = committed.UserId,
                CommittedSubscriptionLicenseId = committed.SubscriptionLicenseId,
                CommittedLicenseType = committed.LicenseType,
                CommittedLicenseExpiryDate = committed.LicenseExpiryDate,
                CommittedLicenseChecked = committed.LicenseChecked,
                CommittedLicenseServerConnectionFailed = committed.LicenseServerConnectionFailed,
                CommittedLicenseCheckFailed = committed.LicenseCheckFailed,
                CommittedLicenseCheckedFailedReason = committed.LicenseCheckedFailedReason,
                CommittedUserAlreadyHadTrial = committed.UserAlreadyHadTrial,
                CommittedEmail = committed.Email,
                CommittedLicenseOwnerEmail = committed.LicenseOwnerEmail,
                CommittedFirstName = committed.FirstName,
                CommittedLastName = committed.LastName,
                CommittedMachineId = committed.MachineId,
                CommittedMachineName = committed.MachineName,
                CommittedRelaySubdomain = committed.RelaySubdomain,
                CommittedProtectedEnrollment = committed.ProtectedRelayInstallationEnrollment,
                CommittedRelayInstallationId = committed.RelayInstallationId,
                CommittedGeneration = committed.RelayInstallationGeneration
            });

        // Zero rows means the committed row was changed or replaced after the save; the caller
        // wraps this with the verification failure.
        if (changed != 1)
        {
            throw new InvalidOperationException("Relay enrollment restoration did not update exactly one Settings row.");
        }

        var verified = _settingsHelper.Reload();
        if (!SecuritySnapshotMatches(verified, restored))
        {
            throw new InvalidOperationException("Relay enrollment restoration verification failed.");
        }

        // The reloaded row is returned so the caller caches what the database actually holds, not
        // the in-memory copy.
        return verified;
    }

    /// <summary>
    /// Copies exactly the columns that the UPDATE statements here write and compare; any other
    /// Settings properties keep their defaults in the copy.
    /// </summary>
    private static Settings CopySecuritySnapshot(Settings source)
        => new()
        {
            UserId = source.UserId,
            SubscriptionLicenseId = source.SubscriptionLicenseId,
            LicenseType = source.LicenseType,
            LicenseExpiryDate = source.LicenseExpiryDate,
            LicenseChecked = source.LicenseChecked,
            LicenseServerConnectionFailed = source.LicenseServerConnectionFailed,
            LicenseCheckFailed = source.LicenseCheckFailed,
            LicenseCheckedFailedReason = source.LicenseCheckedFailedReason,
            UserAlreadyHadTrial = source.UserAlreadyHadTrial,
            Email = source.Email,
            LicenseOwnerEmail = source.LicenseOwnerEmail,
            FirstName = source.FirstName,
            LastName = source.LastName,
            MachineId = source.MachineId,
            MachineName = source.MachineName,
            RelaySubdomain = source.RelaySubdomain,
            ProtectedRelayInstallationEnrollment = source.ProtectedRelayInstallationEnrollment,
            RelayInstallationId = source.RelayInstallationId,
            RelayInstallationGeneration = source.RelayInstallationGeneration,
            RelayEnrollmentVersion = source.RelayEnrollmentVersion
        };

    /// <summary>
    /// Checks both that the stored protected value decodes to an enrollment equal to the one being
    /// saved and that every column equals the committed snapshot.
    /// </summary>
    private bool CommittedSnapshotMatches(Settings verified, Settings committed, RelayInstallationEnrollment enrollment)
    {
        var persisted = Validate(verified);
        return persisted is not null
            && persisted.Equals(enrollment)
            && SecuritySnapshotMatches(verified, committed);
    }

    /// <summary>
    /// The strings are compared ordinally, so values that differ only in case or culture do not
    /// match. Unlike the SQL's julianday test, the expiry date is compared here with ==.
    /// </summary>
    private static bool SecuritySnapshotMatches(Settings actual, Settings expected)
        => actual.UserId == expected.UserId
            && actual.SubscriptionLicenseId == expected.SubscriptionLicenseId
            && actual.LicenseType == expected.LicenseType
            && actual.LicenseExpiryDate == expected.LicenseExpiryDate
            && actual.LicenseChecked == expected.LicenseChecked
            && actual.LicenseServerConnectionFailed == expected.LicenseServerConnectionFailed
            && actual.LicenseCheckFailed == expected.LicenseCheckFailed
            && string.Equals(actual.LicenseCheckedFailedReason, expected.LicenseCheckedFailedReason, StringComparison.Ordinal)
            && actual.UserAlreadyHadTrial == expected.UserAlreadyHadTrial
            && string.Equals(actual.Email, expected.Email, StringComparison.Ordinal)
            && string.Equals(actual.LicenseOwnerEmail, expected.LicenseOwnerEmail, StringComparison.Ordinal)
            && string.Equals(actual.FirstName, expected.FirstName, StringComparison.Ordinal)
            && string.Equals(actual.LastName, expected.LastName, StringComparison.Ordinal)
            && string.Equals(actual.MachineId, expected.MachineId, StringComparison.Ordinal)
            && string.Equals(actual.MachineName, expected.MachineName, StringComparison.Ordinal)
            && string.Equals(actual.RelaySubdomain, expected.RelaySubdomain, StringComparison.Ordinal)
            && string.Equals(actual.ProtectedRelayInstallationEnrollment, expected.ProtectedRelayInstallationEnrollment, StringComparison.Ordinal)
            && string.Equals(actual.RelayInstallationId, expected.RelayInstallationId, StringComparison.Ordinal)
            && actual.RelayInstallationGeneration == expected.RelayInstallationGeneration
            && actual.RelayEnrollmentVersion == expected.RelayEnrollmentVersion;

    /// <summary>
    /// True when any enrollment column is set, including a row whose columns are out of step.
    /// </summary>
    private static bool HasPersistedEnrollment(Settings row) =>
        !string.IsNullOrEmpty(row.ProtectedRelayInstallationEnrollment)
        || !string.IsNullOrEmpty(row.RelayInstallationId)
        || row.RelayInstallationGeneration is not null;

    /// <summary>
    /// Returns the decoded enrollment or null. Null covers no enrollment columns, an undecodable
    /// value, an enrollment no longer valid at the current UTC time, and a decoded value that
    /// disagrees with the row's installation ID, generation or UserId.
    /// </summary>
    private RelayInstallationEnrollment? Validate(Settings row)
    {
        if (!HasPersistedEnrollment(row))
        {
            return null;
        }

        var decoded = _protector.TryUnprotect(row.ProtectedRelayInstallationEnrollment);
        // Cross-checking the plain columns against the decoded value catches a row whose protected
        // blob and side columns were written out of step. LoadAsync then clears such a row.
        if (decoded is null
            || !decoded.IsValid(DateTimeOffset.UtcNow)
            || !string.Equals(row.RelayInstallationId, decoded.RelayInstallationId, StringComparison.Ordinal)
            || row.RelayInstallationGeneration != decoded.Generation
            || row.UserId != decoded.UserId)
        {
            return null;
        }

        return decoded;
    }

    /// <summary>
    /// With no valid current enrollment, or a different installation ID, only generation 1 is
    /// accepted. For the same ID the generation must rise: with current generation 3, an incoming 4
    /// is accepted, while 3 or 2 is rejected.
    /// </summary>
    private static bool CanReplace(RelayInstallationEnrollment? current, RelayInstallationEnrollment incoming)
    {
        if (current is null)
        {
            // Applies also when the row holds an invalid or expired enrollment, since Validate has
            // already turned that into null.
            return incoming.Generation == 1;
        }
        if (!string.Equals(current.RelayInstallationId, incoming.RelayInstallationId, StringComparison.Ordinal))
        {
            return incoming.Generation == 1;
        }

        // Strictly greater, so saving the same generation twice fails, even with identical
        // content.
        return incoming.Generation > current.Generation;
    }
}
