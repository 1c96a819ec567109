using System.Collections.Concurrent;

using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Decides whether a Desktop relay session may open or stay open, based on the stored licence
/// snapshot, the licence expiry and a temporary hold after the control plane rejected the licence.
/// </summary>
public sealed class DesktopRelayLicenceGate
{
    private readonly ILicenseClientContext _licenseContext;
    private readonly Serilog.ILogger _logger;
    private readonly Func<DateTimeOffset> _now;
    private readonly Lock _gate = new();
    private RelayLicenceHold? _hold;

    // Dedupes the "closed" log per licence snapshot while the gate stays closed.
    private bool _closedLogged;
    /// <summary>
    /// Compared by reference, so a new snapshot object logs the closure again even if its contents
    /// match.
    /// </summary>
    private object? _closedLoggedSnapshot;

    /// <summary>
    /// How long the gate stays closed after the control plane rejects a licence as invalid (<see
    /// cref="Hold"/>). The hold ends early when the licence snapshot or licence id changes.
    /// </summary>
    public static readonly TimeSpan HoldDuration = TimeSpan.FromMinutes(30);

    public DesktopRelayLicenceGate(
        ILicenseClientContext licenseContext,
        Serilog.ILogger logger,
        Func<DateTimeOffset>? now = null)
    {
        _licenseContext = licenseContext ?? throw new ArgumentNullException(nameof(licenseContext));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger)))
            .ForContext("SourceContext", nameof(DesktopRelayLicenceGate));
        // The clock is injectable so expiry and hold timing can be tested; the default is UTC now.
        _now = now ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// True while the relay session may open or stay open. The licence snapshot is re-read on every call.
    /// </summary>
    public bool IsOpen(ILicenseSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // No stored user or licence id — closed.
        if (settings.UserId is not > 0 || settings.SubscriptionLicenseId is not > 0)
        {
            return false;
        }

        // Read outside the lock; the same snapshot is used for every check in this call.
        var snapshot = _licenseContext.UserMachineLicenseData;
        var now = _now();

        lock (_gate)
        {
            var closedBy = ClosedBy(settings, snapshot, now);
            if (closedBy is null)
            {
                // Reopened: the next closed period is logged again.
                _closedLogged = false;
                _closedLoggedSnapshot = null;
                return true;
            }

            // Logs once per closed period, or again when the snapshot changes while still closed.
            if (!_closedLogged || !ReferenceEquals(_closedLoggedSnapshot, snapshot))
            {
                _logger.Information(
                    "[DesktopRelayLicenceGate.IsOpen] relay session closed for licence {SubscriptionLicenseId}: {Clause}; it reopens when the licence state changes",
                    settings.SubscriptionLicenseId,
                    closedBy);
                _closedLogged = true;
                _closedLoggedSnapshot = snapshot;
            }

            return false;
        }
    }

    /// <summary>
    /// Closes the gate for <see cref="HoldDuration"/> after the control plane rejected the stored
    /// licence as invalid. The hold applies only to the current snapshot and the given licence id.
    /// </summary>
    public void Hold(int subscriptionLicenseId)
    {
        var snapshot = _licenseContext.UserMachineLicenseData;
        var now = _now();
        lock (_gate)
        {
            // Replaces any earlier hold; only one hold is kept.
            _hold = new RelayLicenceHold(snapshot, subscriptionLicenseId, now);
        }

        _logger.Information(
            "[DesktopRelayLicenceGate.Hold] the control plane rejected licence {SubscriptionLicenseId} as invalid; holding the relay session for up to {HoldMinutes} min unless the licence snapshot or id changes",
            subscriptionLicenseId,
            HoldDuration.TotalMinutes);
    }

    /// <returns>A human-readable closure cause, or null while the gate is open.</returns>
    private string? ClosedBy(
        ILicenseSettings settings,
        Dalrotix.License.Abstractions.UserMachineLicenseData? snapshot,
        DateTimeOffset now)
    {
        if (!Dalrotix.MCP.Desktop.DesktopLicenceGate.IsLicenceUsable(snapshot?.UserMachineStatus))
        {
            return $"status {snapshot?.UserMachineStatus}";
        }

        // Expiry is treated as UTC whatever its stored kind; an expiry equal to now already counts
        // as expired.
        if (ExpiryOf(settings, snapshot) is { } expiry
            && DateTime.SpecifyKind(expiry, DateTimeKind.Utc) <= now.UtcDateTime)
        {
            return "licence expired";
        }

        // The hold applies only while the snapshot is the same object and the licence id matches,
        // for 30 minutes from HeldAt.
        if (_hold is { } held
            && ReferenceEquals(held.Snapshot, snapshot)
            && held.SubscriptionLicenseId == settings.SubscriptionLicenseId
            && now - held.HeldAt < HoldDuration)
        {
            return "held after the control plane rejected the licence";
        }

        // A hold that has expired or no longer matches the snapshot or licence is dropped.
        _hold = null;
        return null;
    }

    /// <summary>The expiry in force: the snapshot's subscription license, else the settings fallback.</summary>
    private static DateTime? ExpiryOf(
        ILicenseSettings settings,
        Dalrotix.License.Abstractions.UserMachineLicenseData? snapshot) =>
        snapshot?.Licenses?.FirstOrDefault(l => l.Id == settings.SubscriptionLicenseId)?.ExpiryDate
        ?? settings.LicenseExpiryDate;

    private sealed record RelayLicenceHold(
        Dalrotix.License.Abstractions.UserMachineLicenseData? Snapshot,
        int SubscriptionLicenseId,
        DateTimeOffset HeldAt);
}
