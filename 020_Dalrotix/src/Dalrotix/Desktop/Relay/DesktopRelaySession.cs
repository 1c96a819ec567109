/*
 * Runs the desktop relay session by building a loopback bearer minter, an optional self-enrollment
 * service and a coordinator that is handed two delegates: one reads the current enrollment and one
 * runs a session for it. Each session runs a relay client, a machine heartbeat client and a
 * 15-second enrollment watcher on one linked cancellation source. Whichever of the three ends
 * first cancels the other two, and then an offline heartbeat is posted under its own 3-second
 * limit. The watcher swaps the session's credentials with volatile writes, so the ticket minter
 * and heartbeat builder read the newest generation. Instances come only from Create, which returns
 * null when no enrollment store is registered.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Core.Security;
using Dalrotix.Desktop.Core.Relay;
using Dalrotix.MCP.Desktop.Relay;
using Dalrotix.WebsiteAuditor.Abstractions.Relay;
using Dalrotix.WebsiteAuditor.Infrastructure;

namespace Dalrotix.Desktop.Relay;

public sealed class DesktopRelaySession : IRelaySession, IDesktopRelaySessionCoordinator, IRelayInstallationIdProvider, IDisposable
{
    /// <summary>
    /// Log entries written through _contextLogger carry this SourceContext value instead of this
    /// class's name.
    /// </summary>
    private const string HostSourceContext = "Dalrotix.WebsiteAuditor.Infrastructure.ApplicationBuilder";
    private static readonly TimeSpan RelayEnrollmentWatchInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// The session token is already cancelled when the offline heartbeat is posted, so that post
    /// gets its own short timeout.
    /// </summary>
    private static readonly TimeSpan RelayOfflinePostTimeout = TimeSpan.FromSeconds(3);

    private readonly RelaySessionContext _context;
    private readonly RelayInstallationEnrollmentStore _store;
    private readonly Serilog.ILogger _logger;
    private readonly Serilog.ILogger _contextLogger;
    private readonly LoopbackBearerMinter _loopbackBearerMinter;
    private readonly RelayInstallationSelfEnrollmentService? _relaySelfEnrollment;
    private readonly DesktopRelaySessionCoordinator _coordinator;

    private DesktopRelaySession(RelaySessionContext context, RelayInstallationEnrollmentStore store)
    {
        _context = context;
        _store = store;
        _logger = context.Logger;
        _contextLogger = _logger.ForContext("SourceContext", HostSourceContext);
        // The credential callback reads settings each time it runs, so changed values are used
        // without rebuilding the minter. When either value is blank it logs which one is missing
        // and returns (null, null). The scope string grants read-only scopes only.
        _loopbackBearerMinter = new LoopbackBearerMinter(
            context.ApiPort,
            () =>
            {
                var settings = _context.Settings.Settings;
                if (string.IsNullOrWhiteSpace(settings.MachineId) || string.IsNullOrWhiteSpace(settings.McpBearerKey))
                {
                    _contextLogger.Warning(
                        "Relay bearer credential unavailable; {MissingCredentials} not set on the settings record",
                        DesktopBearerCredentials.DescribeMissing(settings.MachineId, settings.McpBearerKey));
                    return (null, null);
                }

                return (
                    settings.MachineId,
                    DesktopBearerCredentials.DeriveSecret(settings.MachineId, settings.McpBearerKey));
            },
            "audits:read projects:read audit-data:read schedules:read docs:read",
            Dalrotix.Common.Configuration.BackendEnvironment.McpAudience,
            _logger);
        // Self-enrollment exists only when the licence client implements the enrollment interface;
        // otherwise ReadRelaySessionEnrollmentAsync can only load what the store already holds.
        if (context.LicenseClient is Dalrotix.License.Abstractions.IRelayInstallationEnrollmentClient relayEnrollmentClient)
        {
            _relaySelfEnrollment = new RelayInstallationSelfEnrollmentService(
                store,
                relayEnrollmentClient,
                context.Settings,
                _logger);
        }
        else
        {
            _contextLogger.Warning(
                "The licence client cannot enrol relay installations; this machine will not enrol or renew by itself");
        }

        // A missing or empty configuration value falls back to the backend default, so setting
        // RelayAuth:LicensingBaseUrl to "" still uses DesktopApiBaseUrl.
        var licensingBaseUrl = context.Configuration["RelayAuth:LicensingBaseUrl"] is { Length: > 0 } configured
            ? configured
            : DefaultDesktopRelayLicensingBaseUrl;
        var authBaseUrl = context.Configuration["RelayAuth:AuthBaseUrl"] is { Length: > 0 } heartbeatConfigured
            ? heartbeatConfigured
            : DefaultDesktopRelayAuthBaseUrl;
        _contextLogger.Information(
            "Relay-token licensing base URL: {LicensingBaseUrl}; heartbeat base URL: {AuthBaseUrl}",
            licensingBaseUrl,
            authBaseUrl);

        // One gate instance is shared by the enrollment reader, the session runner and the
        // heartbeat callback that calls Hold on it.
        var licenceGate = new DesktopRelayLicenceGate(context.LicenseClientContext, _logger);
        _coordinator = new DesktopRelaySessionCoordinator(
            async cancellationToken =>
                await ReadRelaySessionEnrollmentAsync(licenceGate, cancellationToken).ConfigureAwait(false),
            (enrollment, sessionToken) => RunRelaySessionAsync(
                licenceGate,
                new Uri(licensingBaseUrl),
                new Uri(authBaseUrl),
                enrollment,
                sessionToken),
            _logger);
    }

    private static string DefaultDesktopRelayLicensingBaseUrl
        => Dalrotix.Common.Configuration.BackendEnvironment.DesktopApiBaseUrl;

    private static string DefaultDesktopRelayAuthBaseUrl
        => Dalrotix.Common.Configuration.BackendEnvironment.McpAuthBaseUrl;

    public static IRelaySession? Create(RelaySessionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // GetService returns null when the store is not registered, and in that case no session
        // object is created at all.
        var store = context.Services.GetService<RelayInstallationEnrollmentStore>();
        if (store is null)
        {
            context.Logger.ForContext("SourceContext", HostSourceContext)
                .Warning("Relay enrollment store unavailable; relay session not started");
            return null;
        }

        return new DesktopRelaySession(context, store);
    }

    public void Start(CancellationToken applicationToken)
        => _coordinator.Start(applicationToken);

    public Task StopAndDrainAsync(CancellationToken cancellationToken = default)
        => _coordinator.StopAndDrainAsync(cancellationToken);

    public string? GetRelayInstallationId()
    {
        var raw = _coordinator.GetRelayInstallationId();
        // The coordinator's raw id is passed on only if it matches the relay installation id
        // format; anything else, including null, yields null.
        return RelayConnectionTicket.IsRelayInstallationId(raw) ? raw : null;
    }

    public void Dispose()
    {
        _coordinator.Dispose();
        _loopbackBearerMinter.Dispose();
    }

    private async Task<RelaySessionEnrollment?> ReadRelaySessionEnrollmentAsync(
        DesktopRelayLicenceGate licenceGate,
        CancellationToken cancellationToken)
    {
        var settings = _context.Settings.Settings;
        // The gate is checked before enrollment, so a closed gate skips EnsureAsync and falls back
        // to a plain load.
        var gateOpen = licenceGate.IsOpen(settings);
        var relayInstallation = _relaySelfEnrollment is not null && gateOpen
            ? await _relaySelfEnrollment.EnsureAsync(cancellationToken).ConfigureAwait(false)
            : await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // The store version is read after the load or ensure, so the enrollment carries the
        // version current at or after that read.
        var observedVersion = _store.CurrentVersion;
        // A loaded installation is still discarded when the gate is closed; the coordinator then
        // sees no enrollment.
        if (relayInstallation is null || !gateOpen)
        {
            return null;
        }

        // A null MachineId becomes an empty string, and a blank MachineName falls back to the OS
        // machine name.
        return new RelaySessionEnrollment(
            new RelayLicenceCredentials(
                relayInstallation.RelayInstallationId,
                settings.MachineId ?? string.Empty,
                settings.UserId!.Value,
                settings.SubscriptionLicenseId!.Value,
                string.IsNullOrWhiteSpace(settings.MachineName) ? Environment.MachineName : settings.MachineName,
                relayInstallation.Credential),
            observedVersion);
    }

    private async Task RunRelaySessionAsync(
        DesktopRelayLicenceGate licenceGate,
        Uri licensingBaseUrl,
        Uri authBaseUrl,
        RelaySessionEnrollment enrollment,
        CancellationToken sessionToken)
    {
        // A linked source lets the watcher or a finished participant end this session without
        // cancelling the coordinator's own token.
        var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(sessionToken);
        var relayInstallationId = enrollment.Credentials.RelayInstallationId;
        var boundCredentials = enrollment.Credentials;
        // This is set just before the heartbeat client is built. The local function below captures
        // it, so later heartbeats include it.
        string? productVersion = null;

        // Once the session is cancelled this returns null, so the relay minter gets no credentials
        // for a session that is ending.
        RelayLicenceCredentials? BindCurrentGenerationIfUnchanged()
        {
            return sessionCancellation.IsCancellationRequested
                ? null
                : Volatile.Read(ref boundCredentials);
        }

        DesktopMachineHeartbeatSubmission? BuildCurrentGenerationHeartbeat()
        {
            var current = Volatile.Read(ref boundCredentials);
            // A heartbeat is skipped when the machine id or name is blank, which includes the
            // empty string substituted for a null MachineId.
            if (current is null ||
                string.IsNullOrWhiteSpace(current.MachineId) ||
                string.IsNullOrWhiteSpace(current.MachineName))
            {
                return null;
            }

            return new DesktopMachineHeartbeatSubmission(
                new DesktopMachineHeartbeatRequest(
                    current.UserId,
                    current.SubscriptionLicenseId,
                    current.MachineId,
                    current.MachineName,
                    DesktopMachinePlatform(),
                    string.IsNullOrWhiteSpace(productVersion) ? null : productVersion),
                current.InstallationCredential);
        }

        async Task PublishGenerationIfUnchangedAsync(CancellationToken generationWatchToken)
        {
            // This re-reads the enrollment every 15 seconds. A read error is logged and retried on
            // the next tick, and cancellation ends the loop.
            while (!generationWatchToken.IsCancellationRequested)
            {
                RelaySessionEnrollment? successor;
                try
                {
                    await Task.Delay(RelayEnrollmentWatchInterval, generationWatchToken).ConfigureAwait(false);
                    successor = await ReadRelaySessionEnrollmentAsync(licenceGate, generationWatchToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _contextLogger.Warning(
                        ex,
                        "Could not re-read the committed relay enrollment for {RelayInstallationId}",
                        relayInstallationId);
                    continue;
                }

                var successorId = successor?.Credentials.RelayInstallationId;

                // The same id, compared ordinally, means a refreshed generation, and its
                // credentials replace the bound ones in place. A null successor gives a null id;
                // for example, a bound id "A" against null does not match and ends the session.
                if (string.Equals(successorId, relayInstallationId, StringComparison.Ordinal))
                {
                    Volatile.Write(ref boundCredentials, successor!.Credentials);
                    continue;
                }

                _contextLogger.Warning(
                    "Relay enrollment or licence gate changed under a live session; ending it for {RelayInstallationId}",
                    relayInstallationId);
                // The coordinator is told the new id, possibly null, before this session is
                // cancelled.
                _coordinator.ConfirmSessionIdentity(successorId);
                await sessionCancellation.CancelAsync().ConfigureAwait(false);
                break;
            }
        }

        try
        {
            var token = sessionCancellation.Token;
            // The minter gets credentials through BindCurrentGenerationIfUnchanged and is given
            // the store's CredentialRejectedAsync as its rejection callback.
            using var bearerMinter = new RelayBearerMinter(
                licensingBaseUrl,
                BindCurrentGenerationIfUnchanged,
                _store.CredentialRejectedAsync,
                _logger);

            var ticketUri = new Uri(Dalrotix.Common.Configuration.BackendEnvironment.RelayWebSocketBaseUrl);
            using var relayClient = new RelayClient(
                ticketUri,
                Dalrotix.Common.Configuration.BackendEnvironment.McpHostSuffix,
                bearerMinter.GetTicketAsync,
                _context.McpPort,
                _loopbackBearerMinter.GetTokenAsync,
                _logger);

            productVersion = _context.Settings.Settings.ProductVersion;
            // The final callback passes each submission's subscription licence id to
            // licenceGate.Hold.
            using var heartbeatClient = new DesktopMachineHeartbeatClient(
                authBaseUrl,
                BuildCurrentGenerationHeartbeat,
                _logger,
                null,
                (submission, _) =>
                {
                    licenceGate.Hold(submission.Request.SubscriptionLicenseId);
                    return Task.CompletedTask;
                });

            // All three participants share the same token, so cancelling sessionCancellation stops
            // every one of them.
            var participants = new List<Task>
            {
                relayClient.RunAsync(token),
                heartbeatClient.RunAsync(token),
                PublishGenerationIfUnchangedAsync(token)
            };

            try
            {
                // The loop awaits every participant in turn. The first one to finish cancels the
                // rest. Cancellation exceptions after that are expected, and other faults are
                // logged instead of thrown.
                while (participants.Count > 0)
                {
                    var finished = await Task.WhenAny(participants).ConfigureAwait(false);
                    participants.Remove(finished);

                    if (participants.Count > 0)
                    {
                        await sessionCancellation.CancelAsync().ConfigureAwait(false);
                    }

                    try
                    {
                        await finished.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (sessionCancellation.IsCancellationRequested)
                    {
                        // Expected fan-in drain after another participant ended the session.
                    }
                    catch (Exception ex)
                    {
                        _contextLogger.Warning(
                            ex,
                            "A relay session participant ended with an error for {RelayInstallationId}",
                            relayInstallationId);
                    }
                }
            }
            finally
            {
                // Cancelling again here covers an exit from the loop by exception. The offline
                // post uses a fresh 3-second token because the session token is already cancelled.
                await sessionCancellation.CancelAsync().ConfigureAwait(false);

                using var postCancellation = new CancellationTokenSource(RelayOfflinePostTimeout);
                await heartbeatClient.SendOfflineAsync(postCancellation.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            // The linked source is disposed only after the participants and the offline post have
            // finished with its token.
            sessionCancellation.Dispose();
        }
    }

    private static string DesktopMachinePlatform()
    {
        // Each heartbeat reports one of these lowercase platform names, or "unknown" on any other
        // OS.
        if (OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsLinux()) return "linux";
        return "unknown";
    }
}
