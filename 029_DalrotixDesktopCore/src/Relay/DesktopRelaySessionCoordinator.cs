using System.Diagnostics;
using Serilog;
using Dalrotix.MCP.Desktop.Relay;
using Dalrotix.WebsiteAuditor.Abstractions.Relay;
using Dalrotix.WebsiteAuditor.Infrastructure;

namespace Dalrotix.Desktop.Core.Relay;

/// <summary>
/// The credentials a relay session is started with, and the enrollment version they were read at.
/// </summary>
public sealed record RelaySessionEnrollment(
    RelayLicenceCredentials Credentials,
    long Version);

/// <summary>
/// Supervises the desktop's elevated relay session and keeps it disposable.
/// </summary>
/// <remarks>
/// The session is started from the committed enrollment on its own whenever one is present,
/// and is ended when a different installation id is confirmed. Call <see cref="Start"/> at
/// application launch. <see cref="StopAndDrainAsync"/> ends the session and keeps the
/// enrollment version observed at that point from being started again.
/// </remarks>
public sealed class DesktopRelaySessionCoordinator : IDesktopRelaySessionCoordinator, IRelayInstallationIdProvider, IDisposable
{
    /// <summary>How long a stopping session gets to wind down before stopping blocks anyway.</summary>
    public static readonly TimeSpan DefaultDrainTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long to wait between enrollment checks while no session is wanted, and between
    /// attempts when a session keeps ending immediately.
    /// </summary>
    public static readonly TimeSpan DefaultIdlePollInterval = TimeSpan.FromSeconds(10);

    /// <summary>The pause between attempts cannot grow past this, even after a long run of immediate ends.</summary>
    public static readonly TimeSpan MaximumRetryBackoff = TimeSpan.FromMinutes(5);

    /// <summary>How many immediate ends in a row count as a persistent fault worth an error log.</summary>
    private const int ConsecutiveFailuresBeforeEscalation = 3;

    private readonly Func<CancellationToken, Task<RelaySessionEnrollment?>> _enrollmentProvider;
    private readonly Func<RelaySessionEnrollment, CancellationToken, Task> _sessionRunner;
    private readonly ILogger _logger;
    private readonly TimeSpan _drainTimeout;
    private readonly TimeSpan _idlePollInterval;

    private readonly object _gate = new();
    private CancellationTokenSource? _sessionCancellation;
    private Task? _sessionTask;
    private string? _sessionInstallationId;
    private long? _lastObservedVersion;
    private long? _blockedVersion;
    private Task? _supervisor;
    private bool _disposed;

    /// <summary>
    /// Logs keep the source context the class had before it moved namespaces, so existing log
    /// queries still match.
    /// </summary>
    const string PreMoveSourceContext = "Dalrotix.WebsiteAuditor.Infrastructure.DesktopRelaySessionCoordinator";
    
    public DesktopRelaySessionCoordinator(
        Func<CancellationToken, Task<RelaySessionEnrollment?>> enrollmentProvider,
        Func<RelaySessionEnrollment, CancellationToken, Task> sessionRunner,
        ILogger logger,
        TimeSpan? drainTimeout = null,
        TimeSpan? idlePollInterval = null)
    {
        _enrollmentProvider = enrollmentProvider ?? throw new ArgumentNullException(nameof(enrollmentProvider));
        _sessionRunner = sessionRunner ?? throw new ArgumentNullException(nameof(sessionRunner));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext("SourceContext", PreMoveSourceContext);
        _drainTimeout = drainTimeout ?? DefaultDrainTimeout;
        _idlePollInterval = idlePollInterval ?? DefaultIdlePollInterval;
    }

    /// <inheritdoc />
    public string? GetRelayInstallationId()
    {
        lock (_gate)
        {
            return _sessionInstallationId;
        }
    }

    /// <inheritdoc />
    public bool ConfirmSessionIdentity(string relayInstallationId)
    {
        CancellationTokenSource? cancellation = null;
        string? seatWas;

        lock (_gate)
        {
            seatWas = _sessionInstallationId;

            // Only a live session whose id differs ordinally is ended; a matching id returns true
            // and leaves it running.
            if (seatWas is not null && !string.Equals(seatWas, relayInstallationId, StringComparison.Ordinal))
            {
                cancellation = _sessionCancellation;
                _sessionInstallationId = null;
            }
        }

        // No live session identity means there is nothing to confirm.
        if (seatWas is null)
        {
            return false;
        }

        if (cancellation is null)
        {
            return true;
        }

        _logger.Warning("enrollment changed under a live session; ending it for {RelayInstallationId}", seatWas);

        CancelQuietly(cancellation);

        return false;
    }

    /// <summary>Begin watching the enrollment. Safe to call once per instance.</summary>
    public void Start(CancellationToken applicationToken)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_supervisor is not null)
            {
                return;
            }

            _supervisor = Task.Run(() => SuperviseAsync(applicationToken), CancellationToken.None);
        }
    }

    /// <summary>
    /// Ends the session and waits for it to drain, within the drain timeout.
    /// </summary>
    public async Task StopAndDrainAsync(CancellationToken cancellationToken = default)
    {
        string? relayInstallationId;
        CancellationTokenSource? cancellation;
        Task? session;

        lock (_gate)
        {
            relayInstallationId = _sessionInstallationId;
            _sessionInstallationId = null;

            // whatever is committed now is what a mutation was started under
            _blockedVersion = _lastObservedVersion;
            cancellation = _sessionCancellation;
            session = _sessionTask;
        }

        // With no session running the block still applies, so stopping before a session starts
        // also suppresses it.
        if (cancellation is null || session is null)
        {
            return;
        }

        _logger.Information("stopping the relay session for {RelayInstallationId}", relayInstallationId);

        CancelQuietly(cancellation);

        using var drainCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The delay is linked to the caller's token so cancelling the caller also ends the wait,
        // and it is cancelled afterwards so the timer does not linger.
        var drainTimeout = Task.Delay(_drainTimeout, drainCancellation.Token);

        var completed = await Task.WhenAny(session, drainTimeout).ConfigureAwait(false);
        await drainCancellation.CancelAsync().ConfigureAwait(false);

        // On timeout the session is left to finish on its own; stopping does not wait longer or
        // throw.
        if (!ReferenceEquals(completed, session))
        {
            _logger.Warning(
                "relay session did not drain within {DrainSeconds}s for {RelayInstallationId}; continuing",
                _drainTimeout.TotalSeconds,
                relayInstallationId);
        }
    }

    private async Task SuperviseAsync(CancellationToken applicationToken)
    {
        // consecutive sessions that ended straight away; decides how long to back off and
        // how loudly to say so. Reset by any session that actually did work.
        var consecutiveFastEnds = 0;

        while (!applicationToken.IsCancellationRequested)
        {
            RelaySessionEnrollment? enrollment;

            try
            {
                enrollment = await _enrollmentProvider(applicationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (applicationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                _logger.Warning(exception, "could not read the committed enrollment");
                enrollment = null;
            }

            lock (_gate)
            {
                // A failed read records a null version, so a stop at that moment blocks nothing.
                _lastObservedVersion = enrollment?.Version;
            }

            if (!CanStart(enrollment))
            {
                // covers both "not enrolled" and a seat mutation blocking this version:
                // either way, the cure is to look again shortly, but not in a tight loop
                if (!await IdleAsync(applicationToken).ConfigureAwait(false))
                {
                    break;
                }

                continue;
            }

            var startedAt = Stopwatch.GetTimestamp();
            var outcome = await RunSessionAsync(enrollment!, applicationToken).ConfigureAwait(false);

            if (outcome == SessionOutcome.Disposed)
            {
                break;
            }

            if (outcome == SessionOutcome.Blocked)
            {
                if (!await IdleAsync(applicationToken).ConfigureAwait(false))
                {
                    break;
                }

                continue;
            }

            // RunSessionAsync has returned, so the session task is done; this only saves a
            // redundant pass through the loop back into RunSessionAsync
            if (applicationToken.IsCancellationRequested)
            {
                break;
            }

            // a session that lasted at least the poll interval did real work, so the next
            // pass starts again without any backoff
            if (Stopwatch.GetElapsedTime(startedAt) >= _idlePollInterval)
            {
                consecutiveFastEnds = 0;
                continue;
            }

            // ended almost immediately. Do not spin, and once it has happened a few times
            // in a row, make the failure visible instead of silently rate-limiting every seat.
            consecutiveFastEnds++;

            // The error is logged once, at exactly the third immediate end, not on every later
            // one.
            if (consecutiveFastEnds == ConsecutiveFailuresBeforeEscalation)
            {
                _logger.Error(
                    "the relay session for {RelayInstallationId} has ended immediately {FailureCount} times in a row; backing off up to {MaximumBackoffSeconds}s between attempts",
                    enrollment!.Credentials.RelayInstallationId,
                    consecutiveFastEnds,
                    MaximumRetryBackoff.TotalSeconds);
            }

            // back off before the next attempt so a session that keeps ending at once
            // is not restarted in a tight loop
            if (!await DelayAsync(BackoffFor(consecutiveFastEnds), applicationToken).ConfigureAwait(false))
            {
                break;
            }

            enrollment = null;
        }

        lock (_gate)
        {
            _sessionInstallationId = null;
        }
    }

    private bool CanStart(RelaySessionEnrollment? enrollment)
    {
        if (enrollment is null || !RelayConnectionTicket.IsRelayInstallationId(enrollment.Credentials.RelayInstallationId))
        {
            return false;
        }

        lock (_gate)
        {
            // A null enrollment version never equals a blocked version, except when both are null.
            return _blockedVersion != enrollment.Version;
        }
    }

    private enum SessionOutcome
    {
        Ran,
        Blocked,
        Disposed
    }

    private async Task<SessionOutcome> RunSessionAsync(RelaySessionEnrollment enrollment, CancellationToken applicationToken)
    {
        var relayInstallationId = enrollment.Credentials.RelayInstallationId;

        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(applicationToken);
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_gate)
        {
            // Rechecked under the lock because a stop or dispose may have landed since CanStart.
            if (_disposed || _blockedVersion == enrollment.Version)
            {
                cancellation.Dispose();
                return _disposed ? SessionOutcome.Disposed : SessionOutcome.Blocked;
            }

            _sessionCancellation = cancellation;
            _sessionTask = finished.Task;
            _sessionInstallationId = relayInstallationId;
            // Starting a session clears the block, so a later stop records a fresh version.
            _blockedVersion = null;
        }

        try
        {
            // The runner may throw synchronously; that is caught below the same as a faulted task.
            var runTask = _sessionRunner(enrollment, cancellation.Token);

            _logger.Information("relay session started for {RelayInstallationId}", relayInstallationId);

            await runTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected when the session is stopped or the app exits
        }
        catch (Exception exception)
        {
            _logger.Warning(exception, "relay session ended with an error for {RelayInstallationId}", relayInstallationId);
        }
        finally
        {
            lock (_gate)
            {
                _sessionInstallationId = null;
                _sessionTask = null;
                _sessionCancellation = null;
            }

            cancellation.Dispose();
            // Completed only after the fields are cleared, so a drain that sees it finish also
            // sees no live session.
            finished.SetResult();
        }

        return SessionOutcome.Ran;
    }

    private Task<bool> IdleAsync(CancellationToken applicationToken) => DelayAsync(_idlePollInterval, applicationToken);

    private static async Task<bool> DelayAsync(TimeSpan duration, CancellationToken applicationToken)
    {
        try
        {
            await Task.Delay(duration, applicationToken).ConfigureAwait(false);

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The base interval, doubled once per immediate end after the first and capped
    /// at <see cref="MaximumRetryBackoff"/>, jittered so seats that failed together
    /// do not reconnect in lockstep.
    /// </summary>
    private TimeSpan BackoffFor(int consecutiveFastEnds)
    {
        // The exponent is capped at sixteen so the shift cannot overflow; the result is then
        // capped at five minutes. With ten seconds: 10s, 20s, 40s, 80s, 160s, then 300s, each
        // scaled by 0.75 to 1.0.
        var doublings = Math.Min(consecutiveFastEnds - 1, 16);
        var doubled = _idlePollInterval * (1L << doublings);
        var ceiling = doubled < MaximumRetryBackoff ? doubled : MaximumRetryBackoff;

        return ceiling * (0.75 + Random.Shared.NextDouble() * 0.25);
    }

    private static void CancelQuietly(CancellationTokenSource cancellation)
    {
        try
        {
            // The session disposes its source on exit, so cancelling can race with that.
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // lost a race with the session's own cleanup — nothing left to cancel
        }
    }

    /// <summary>
    /// Stop for good at application exit. Deliberately not <see cref="StopAndDrainAsync"/>.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? cancellation;

        lock (_gate)
        {
            // Repeated disposal is a no-op.
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // identity and drain signalling go immediately; the supervisor sees _disposed
            // at its next check and does not start anything new afterwards
            _sessionInstallationId = null;
            cancellation = _sessionCancellation;
        }

        if (cancellation is not null)
        {
            CancelQuietly(cancellation);
        }
    }
}
