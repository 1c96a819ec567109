namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// Mints the cloud relay connection ticket over the cloud licensing endpoint,
/// authenticated by the enrolled installation credential. Rejection policy:
///   - CredentialRejected → the credential is remembered as rejected and the
///     credential-rejected callback is invoked so the enrollment can be cleared.
///   - AuthorizationDenied → preserve enrollment and local state, fail this
///     mint closed, and return null.
///   - TransientFailure → return null; the next mint re-presents the same
///     installation credential.
/// A minted ticket whose installation id does not match the enrolled one is
/// discarded.
/// </summary>
public sealed class RelayBearerMinter : IDisposable
{
    /// <summary>
    /// Resolved against the licensing base URL; because the path starts with a slash, it replaces
    /// any path already on that base.
    /// </summary>
    public const string RelayTokenPath = "/api/v1/license3/relay-token";

    private readonly Uri _tokenEndpoint;
    private readonly Func<RelayLicenceCredentials?> _credentialsProvider;
    private readonly Func<CancellationToken, Task> _credentialRejectedCallback;
    private readonly Serilog.ILogger _logger;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly SemaphoreSlim _lock = new(1, 1);
    // Remembers a credential the cloud rejected, so this instance never re-presents it.
    private string? _rejectedCredential;

    public RelayBearerMinter(
        Uri licensingBaseUrl,
        Func<RelayLicenceCredentials?> credentialsProvider,
        Func<CancellationToken, Task> credentialRejectedCallback,
        Serilog.ILogger logger,
        HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(licensingBaseUrl);
        _tokenEndpoint = new Uri(licensingBaseUrl, RelayTokenPath);
        _credentialsProvider = credentialsProvider ?? throw new ArgumentNullException(nameof(credentialsProvider));
        _credentialRejectedCallback = credentialRejectedCallback ?? throw new ArgumentNullException(nameof(credentialRejectedCallback));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger)))
            .ForContext("SourceContext", "RelayBearerMinter");
        // Only a client created here is disposed by this instance; a client passed in stays the
        // caller's responsibility.
        _ownsHttp = httpClient is null;
        _http = httpClient ?? DalrotixBackend.CreateCredentialBearingClient();
    }

    public async Task<RelayConnectionTicket?> GetTicketAsync(CancellationToken cancellationToken)
    {
        // Every mint is serialized, so a rejection is recorded before any queued call compares its
        // credential against it.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var credentials = _credentialsProvider();
            // Missing credentials, a malformed installation id or a blank credential end the mint
            // with null, and nothing is sent.
            if (credentials is null
                || !RelayConnectionTicket.IsRelayInstallationId(credentials.RelayInstallationId)
                || string.IsNullOrWhiteSpace(credentials.InstallationCredential))
                return null;

            // Ordinal comparison: only the exact credential that was rejected is blocked, so a
            // newly enrolled credential is presented normally.
            if (string.Equals(credentials.InstallationCredential, _rejectedCredential, StringComparison.Ordinal))
            {
                _logger.Debug("installation credential was already rejected; not re-presenting it");
                return null;
            }

            var result = await DalrotixBackend.FetchRelayTokenAsync(
                _http, _tokenEndpoint, credentials, cancellationToken, _logger).ConfigureAwait(false);

            switch (result.Outcome)
            {
                case RelayTokenFetchOutcome.CredentialRejected:
                    // Recorded before the callback runs, so the credential stays blocked even if
                    // the callback throws or is cancelled.
                    _rejectedCredential = credentials.InstallationCredential;
                    _logger.Warning("installation credential was rejected; clearing enrollment");
                    await _credentialRejectedCallback(cancellationToken).ConfigureAwait(false);
                    return null;
                // Neither the credential nor the enrollment is marked here, so the next call
                // presents the same credential again.
                case RelayTokenFetchOutcome.AuthorizationDenied:
                    _logger.Warning("relay token authorization denied; enrollment preserved");
                    return null;
                case RelayTokenFetchOutcome.TransientFailure:
                    _logger.Warning("relay-token fetch returned no ticket");
                    return null;
                default:
                    // Every outcome other than the three above is treated as success and expected
                    // to carry a ticket.
                    var ticket = result.Ticket!;
                    // A ticket issued for a different installation is dropped, never returned, and
                    // the enrollment is left as it is.
                    if (!string.Equals(ticket.RelayInstallationId, credentials.RelayInstallationId, StringComparison.Ordinal))
                    {
                        _logger.Error(
                            "minted installation {MintedRelayInstallationId} did not match enrolled {EnrolledRelayInstallationId}",
                            ticket.RelayInstallationId,
                            credentials.RelayInstallationId);
                        return null;
                    }
                    return ticket;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
        _lock.Dispose();
    }
}
