using System.Net.Http.Json;
using System.Text.Json;

namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// Mints loopback bearers for the desktop backend via the OAuth 2.1
/// client_credentials grant against the per-machine loopback
/// POST /oauth/token, using the machine credentials supplied by the
/// credentials provider together with the configured scope and resource.
/// Tokens are cached until shortly before they expire. A malformed/failed
/// loopback response is one failed mint attempt.
/// </summary>
public sealed class LoopbackBearerMinter : IDisposable
{
    private readonly Uri _tokenEndpoint;
    private readonly Func<(string ClientId, string ClientSecret)> _credentialsProvider;
    private readonly string _scope;
    private readonly string _resource;
    private readonly Serilog.ILogger? _logger;
    private readonly HttpClient _http = new();
    private readonly SemaphoreSlim _lock = new(1, 1);
    private string? _cachedToken;
    /// <summary>
    /// MinValue makes the cache start expired.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    public LoopbackBearerMinter(
        int apiPort,
        Func<(string ClientId, string ClientSecret)> credentialsProvider,
        string scope,
        string resource,
        Serilog.ILogger? logger = null)
    {
        _tokenEndpoint = new Uri($"http://127.0.0.1:{apiPort}/oauth/token");
        _credentialsProvider = credentialsProvider ?? throw new ArgumentNullException(nameof(credentialsProvider));
        _scope = scope;
        _resource = resource;
        _logger = logger?.ForContext("SourceContext", "LoopbackBearerMinter");
    }

    public async Task<string?> GetTokenAsync(CancellationToken cancellationToken)
    {
        // Fast path outside the lock. A token counts as stale 60 seconds before expiry, so an
        // expires_in of 3600 gives 3540 seconds of reuse.
        if (_cachedToken is not null && DateTimeOffset.UtcNow < _expiresAt.AddSeconds(-60))
            return _cachedToken;

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rechecked after acquiring the lock because another caller may have refreshed the
            // token while this one waited, which avoids a second POST.
            if (_cachedToken is not null && DateTimeOffset.UtcNow < _expiresAt.AddSeconds(-60))
                return _cachedToken;

            // The provider is called on each refresh rather than once in the constructor, so
            // changed credentials are picked up.
            var (clientId, clientSecret) = _credentialsProvider();
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            {
                _logger?.Warning("Loopback bearer mint skipped; machine credentials unavailable");
                return null;
            }

            using var content = new FormUrlEncodedContent(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["scope"] = _scope,
                ["resource"] = _resource,
            });

            using var response = await _http.PostAsync(_tokenEndpoint, content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.Warning("Loopback /oauth/token request failed with status {StatusCode}", (int)response.StatusCode);
                return null;
            }

            var (accessToken, expiresIn) = await ReadTokenAsync(response, cancellationToken).ConfigureAwait(false);
            // A failed mint leaves any earlier cached token and its expiry unchanged.
            if (string.IsNullOrEmpty(accessToken))
                return null;
            _cachedToken = accessToken;
            // If expires_in is 60 or less, the token is cached but is already stale by the check
            // above, so the next call mints again.
            _expiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
            return _cachedToken;
        }
        finally
        {
            // Released in finally so an exception or cancellation during the POST cannot leave the
            // semaphore held and block every later caller.
            _lock.Release();
        }
    }

    private async Task<(string? AccessToken, int ExpiresIn)> ReadTokenAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
            var accessToken = json.GetProperty("access_token").GetString();
            // A missing expires_in defaults to one hour, and a non-integer value throws and is
            // handled below as malformed.
            var expiresIn = json.TryGetProperty("expires_in", out var expiresInElement)
                ? expiresInElement.GetInt32()
                : 3600;
            if (string.IsNullOrEmpty(accessToken))
                LogMalformedTokenResponse(response);
            return (accessToken, expiresIn);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached for any failure other than cancellation, including a missing access_token,
            // which makes GetProperty throw. The (null, 0) result makes the caller return null.
            LogMalformedTokenResponse(response, ex);
            return (null, 0);
        }
    }

    private void LogMalformedTokenResponse(HttpResponseMessage response, Exception? exception = null)
        => _logger?.Error(
            exception,
            "loopback token response was malformed with status {StatusCode}",
            (int)response.StatusCode);

    public void Dispose()
    {
        _http.Dispose();
        _lock.Dispose();
    }
}
