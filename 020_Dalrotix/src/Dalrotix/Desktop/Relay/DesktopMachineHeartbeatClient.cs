using System.Net.Http.Json;
using Dalrotix.MCP.Desktop.Relay;

namespace Dalrotix.Desktop.Relay;

/// <summary>
/// The machine fields one heartbeat reports to the auth backend.
/// </summary>
public sealed record DesktopMachineHeartbeatRequest(
    int UserId,
    int SubscriptionLicenseId,
    string MachineId,
    string MachineName,
    string Platform,
    string? ProductVersion);

/// <summary>
/// One heartbeat with the installation credential it is sent under.
/// </summary>
public sealed record DesktopMachineHeartbeatSubmission(
    DesktopMachineHeartbeatRequest Request,
    string InstallationCredential);

/// <summary>
/// Reports this machine online to the auth backend at a fixed interval while a relay session runs,
/// and offline once when it ends. Each heartbeat is built fresh by the caller; a null build skips
/// that beat. After a 2xx answer the outcome callback runs for the submission.
/// </summary>
public sealed class DesktopMachineHeartbeatClient : IDisposable
{
    public const string HeartbeatPath = "/api/v1/machines/heartbeat";
    public const string OfflinePath = "/api/v1/machines/offline";
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(1);

    private readonly Uri _authBaseUrl;
    private readonly Func<DesktopMachineHeartbeatSubmission?> _buildSubmission;
    private readonly Serilog.ILogger _logger;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Func<DesktopMachineHeartbeatSubmission, CancellationToken, Task>? _onAccepted;

    public DesktopMachineHeartbeatClient(
        Uri authBaseUrl,
        Func<DesktopMachineHeartbeatSubmission?> buildSubmission,
        Serilog.ILogger logger,
        HttpClient? httpClient = null,
        Func<DesktopMachineHeartbeatSubmission, CancellationToken, Task>? onAccepted = null)
    {
        _authBaseUrl = authBaseUrl ?? throw new ArgumentNullException(nameof(authBaseUrl));
        _buildSubmission = buildSubmission ?? throw new ArgumentNullException(nameof(buildSubmission));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger)))
            .ForContext("SourceContext", nameof(DesktopMachineHeartbeatClient));
        _ownsHttp = httpClient is null;
        _http = httpClient ?? DalrotixBackend.CreateCredentialBearingClient();
        _onAccepted = onAccepted;
    }

    /// <summary>
    /// Sends a heartbeat at once and then every interval until the token is cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var submission = _buildSubmission();
            if (submission is not null && await PostAsync(HeartbeatPath, submission, cancellationToken).ConfigureAwait(false)
                && _onAccepted is not null)
            {
                await _onAccepted(submission, cancellationToken).ConfigureAwait(false);
            }

            await Task.Delay(HeartbeatInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reports the machine offline; failures are only logged.
    /// </summary>
    public async Task SendOfflineAsync(CancellationToken cancellationToken)
    {
        var submission = _buildSubmission();
        if (submission is null) return;
        try
        {
            await PostAsync(OfflinePath, submission, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.Warning("machine offline report timed out");
        }
    }

    private async Task<bool> PostAsync(string path, DesktopMachineHeartbeatSubmission submission, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_authBaseUrl, path))
            {
                Content = JsonContent.Create(submission.Request),
            };
            request.Headers.TryAddWithoutValidation(DalrotixBackend.InstallationCredentialHeaderName, submission.InstallationCredential);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return true;
            _logger.Warning("machine heartbeat {Path} failed with status {StatusCode}", path, (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.Warning(ex, "machine heartbeat {Path} failed to send", path);
        }

        return false;
    }

    public void Dispose()
    {
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }
}
