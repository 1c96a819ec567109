/*
 * Decides whether the desktop relay session may stay open for one licence seat. IsOpen first
 * requires positive user and licence ids, then, under the lock, asks ClosedBy whether the
 * snapshot's status is unusable, the seat has expired, or a control-plane hold still applies. Hold
 * records the current snapshot, licence id and time. That hold stops applying once the snapshot
 * object changes, the id differs or HoldDuration passes, and ClosedBy drops it only after the
 * status and expiry checks have passed.
 */
using Serilog;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.MCP.Desktop;

namespace Dalrotix.Desktop.Core.Relay;

/// <summary>
/// Whether the desktop relay session should be held open, with a short hold after the
/// control plane rejects a licence.
/// </summary>
public sealed class DesktopRelayLicenceGate
{
    /// <summary>A control-plane rejection keeps the session closed for this long.</summary>
    public static readonly TimeSpan HoldDuration = TimeSpan.FromMinutes(30);

    private readonly ILicenseClientContext _licenseContext;
    private readonly ILogger _logger;
    /// <summary>
    /// Clock used for expiry and hold timing; it defaults to UtcNow when none is passed.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();
    private RelayLicenceHold? _hold;
    private bool _closedLogged;
    /// <summary>
    /// Snapshot reference the last "closed" log was written for, so a new snapshot object logs
    /// again even when the reason is the same.
    /// </summary>
    private object? _closedLoggedSnapshot;

    public DesktopRelayLicenceGate(ILicenseClientContext licenseContext, ILogger logger,
        Func<DateTimeOffset>? now = null)
    {
        _licenseContext = licenseContext ?? throw new ArgumentNullException(nameof(licenseContext));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger)))
            .ForContext("SourceContext", nameof(DesktopRelayLicenceGate));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Whether the session may be open for this identity right now.</summary>
    public bool IsOpen(ILicenseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // no licence for this seat — nothing to decide
        if (settings.UserId is not > 0 || settings.SubscriptionLicenseId is not > 0)
        {
            return false;
        }

        // The snapshot and time are read outside the lock; ClosedBy and the hold compare this
        // snapshot by reference, not by value.
        var snapshot = _licenseContext.UserMachineLicenseData;
        var now = _now();

        lock (_gate)
        {
            var reason = ClosedBy(settings, snapshot, now);

            if (reason is null)
            {
                _closedLogged = false;
                _closedLoggedSnapshot = null;
                return true;
            }

            // Repeated polls against the same snapshot log the closed reason once; an open result
            // resets this so the next closure logs again.
            if (!_closedLogged || !ReferenceEquals(_closedLoggedSnapshot, snapshot))
            {
                _logger.Information(
                    "relay session closed for licence {SubscriptionLicenseId}: {Clause}; it reopens when the licence state changes",
                    settings.SubscriptionLicenseId,
                    reason);

                _closedLogged = true;
                _closedLoggedSnapshot = snapshot;
            }

            return false;
        }
    }

    /// <summary>
    /// Records a control-plane rejection: close the session until the licence snapshot or
    /// id changes or <see cref="HoldDuration"/> passes.
    /// </summary>
    public void Hold(int subscriptionLicenseId)
    {
        var snapshot = _licenseContext.UserMachineLicenseData;
        var heldAt = _now();

        lock (_gate)
        {
            // Overwrites any earlier hold, so only the latest rejection counts.
            _hold = new RelayLicenceHold(snapshot, subscriptionLicenseId, heldAt);
        }

        _logger.Information(
            "the control plane rejected licence {SubscriptionLicenseId} as invalid; holding the relay session for up to {HoldMinutes} min unless the licence snapshot or id changes",
            subscriptionLicenseId,
            HoldDuration.TotalMinutes);
    }

    private string? ClosedBy(ILicenseSettings settings, UserMachineLicenseData? snapshot, DateTimeOffset now)
    {
        if (!DesktopLicenceGate.IsLicenceUsable(snapshot?.UserMachineStatus))
        {
            return $"status {snapshot?.UserMachineStatus}";
        }

        // The expiry is taken as UTC whatever its Kind, and an expiry equal to now already counts
        // as expired.
        if (ExpiryOf(settings, snapshot) is { } expiry && DateTime.SpecifyKind(expiry, DateTimeKind.Utc) <= now.UtcDateTime)
        {
            return "licence expired";
        }

        var hold = _hold;
        // Example: a hold set at 10:00 keeps the session closed at 10:29; at 10:30 the elapsed
        // time equals HoldDuration, so it is not less, and the hold is cleared below.
        if (hold is not null && ReferenceEquals(hold.Snapshot, snapshot)
            && hold.SubscriptionLicenseId == settings.SubscriptionLicenseId
            && now - hold.HeldAt < HoldDuration)
        {
            return "held after the control plane rejected the licence";
        }

        // a hold that is no longer in force is dropped
        _hold = null;

        return null;
    }

    private static DateTime? ExpiryOf(ILicenseSettings settings, UserMachineLicenseData? snapshot)
    {
        // Uses the snapshot's entry for this licence id and falls back to the settings' expiry
        // when there is no entry or its ExpiryDate is null.
        var seat = snapshot?.Licenses?.FirstOrDefault(l => l.Id == settings.SubscriptionLicenseId);

        return seat?.ExpiryDate ?? settings.LicenseExpiryDate;
    }

    private sealed record RelayLicenceHold(
        UserMachineLicenseData? Snapshot,
        int SubscriptionLicenseId,
        DateTimeOffset HeldAt);
}
