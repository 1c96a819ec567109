/*
 * Fetches secrets from the HCP Vault Secrets HTTP API using the OAuth client-credentials grant.
 * Each GetSecrets call first gets a fresh access token from AuthenticateAsync, then sends a
 * bearer-authenticated GET to the app's open endpoint and maps the returned list to a
 * name-to-value dictionary; GetSecret picks one entry from that dictionary. All traffic shares one
 * HttpClient built in the constructor: a Polly retry handler wrapping a SocketsHttpHandler limited
 * to TLS 1.2 and 1.3. Failures are logged and returned as null rather than thrown, and Dispose
 * releases the shared client once.
 */
using Polly;
using Serilog;
using Dalrotix.Json;
using Dalrotix.Secrets.HcpVaultSecrets.Responses;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;

namespace Dalrotix.Secrets.HcpVaultSecrets;

public class HcpVaultSecretsClient : IDisposable
{
    public ILogger Logger { get; }

    public const string ProductionEnvironmentName = "Production";
    public const string StagingEnvironmentName = "Staging";

    private const string DefaultProjectIdentifier = "YOUR_HCP_PROJECT_ID";

    /// <summary>
    /// Milliseconds, so 60 seconds; reused as the HttpClient timeout, connect timeout and response
    /// drain timeout.
    /// </summary>
    private const int MaxReadWriteTimeout = 60000;
    /// <summary>
    /// Both pooled-connection values are minutes, because CreateSocketsHttpHandler passes them to
    /// TimeSpan.FromMinutes.
    /// </summary>
    private const int PooledConnectionLifetime = 60;
    private const int PooledConnectionIdleTimeout = 10;
    /// <summary>
    /// Ten retries at a fixed 500 ms give up to 11 attempts and about 5 s of waiting, all counted
    /// against the 60 s HttpClient timeout, which spans the whole handler chain.
    /// </summary>
    private const int DefaultHttpRequestRetryCount = 10;
    private const int DefaultHttpRequestRetryIntervalMs = 500;
    private const int DefaultMaxConnectionsPerServer = 10;

    /// <summary>
    /// Static, so every handler created by any instance shares this one options object.
    /// </summary>
    static readonly SslClientAuthenticationOptions SslClientAuthenticationOptions = InitializeSslClientAuthenticationOptions();
    static readonly TimeSpan ConnectionTimeout = TimeSpan.FromMilliseconds(MaxReadWriteTimeout);

    private bool _isDisposed;
    private readonly HcpVaultSecretsClientOptions _options;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Logger is assigned before InitHttpClient runs because that method logs through it on
    /// failure; a null options argument falls back to environment variables.
    /// </summary>
    public HcpVaultSecretsClient(ILogger logger, HcpVaultSecretsClientOptions? options = null)
    {
        Logger = logger;
        _options = options ?? InitOptions();
        _httpClient = InitHttpClient();
    }

    /// <summary>
    /// The environment name comes from ASPNETCORE_ENVIRONMENT, then DOTNET_ENVIRONMENT, and
    /// defaults to Production when neither is set. For example, "staging" matches
    /// case-insensitively and returns true, while "Development" returns false.
    /// </summary>
    public static bool UseHcpVaultSecrets()
    {
        var environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                          ?? System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                          ?? ProductionEnvironmentName;

        return environment.Equals(ProductionEnvironmentName, StringComparison.InvariantCultureIgnoreCase) || environment.Equals(StagingEnvironmentName, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Uses the same resolution, so an unset environment also counts as Production here.
    /// </summary>
    public static bool UseProductionHcpVaultSecrets()
    {
        var environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                          ?? System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                          ?? ProductionEnvironmentName;

        return environment.Equals(ProductionEnvironmentName, StringComparison.InvariantCultureIgnoreCase);
    }

    public static bool UseStagingHcpVaultSecrets()
    {
        var environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                          ?? System.Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                          ?? ProductionEnvironmentName;

        return environment.Equals(StagingEnvironmentName, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Delegates with DefaultProjectIdentifier as the project.
    /// </summary>
    public async Task<string?> GetSecret(string app, string secretName, CancellationToken cancellationToken = default)
    {
        return await GetSecret(DefaultProjectIdentifier, app, secretName, cancellationToken);
    }

    /// <summary>
    /// Returns null both when the name is absent and when any step fails, so callers cannot tell
    /// the two apart. Each call authenticates again and downloads every secret of the app.
    /// </summary>
    public async Task<string?> GetSecret(string project, string app, string secretName, CancellationToken cancellationToken = default)
    {
        try
        {
            var secretDict = await GetSecrets(project, app, cancellationToken);

            // The lookup uses the dictionary's default comparer, so secret names match exactly and
            // case-sensitively.
            if (secretDict is not null && secretDict.TryGetValue(secretName, out string? secret))
            {
                return secret;
            }

            return null;
        }
        catch (Exception e)
        {
            Logger.Error(e, "[HcpVaultSecretsClient.GetSecret] Error retrieving secrets");
            return null;
        }
    }

    public async Task<Dictionary<string, string>?> GetSecrets(string app, CancellationToken cancellationToken = default)
    {
        return await GetSecrets(DefaultProjectIdentifier, app, cancellationToken);
    }

    public async Task<Dictionary<string, string>?> GetSecrets(string project, string app, CancellationToken cancellationToken = default)
    {
        try
        {
            // No token is cached; every call posts to the token endpoint first.
            var token = await AuthenticateAsync(cancellationToken);

            // AuthenticateAsync has already logged its own failure and returned null, so this
            // branch only adds a second log entry.
            if (string.IsNullOrWhiteSpace(token))
            {
                Logger.Error("[HcpVaultSecretsClient.GetSecrets] Unable to authenticate with Hashicorp Vault");
                return null;
            }

            // Project and app are inserted into the path as given, without escaping.
            var url = $"https://api.cloud.Hashicorp.com/secrets/2023-06-13/organizations/{_options.Organisation}/projects/{project}/apps/{app}/open";

            // Sets the bearer token on this request only, leaving the shared client's default
            // headers untouched.
            using var request = new HttpRequestMessage(HttpMethod.Get, url)
            {
                Version = _httpClient.DefaultRequestVersion,
                VersionPolicy = _httpClient.DefaultVersionPolicy
            };
            // HttpClient does not copy its default version settings onto a hand-built
            // HttpRequestMessage, which would otherwise default to HTTP/1.1; the initializer above
            // copies them explicitly.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Transient failures are retried inside SendAsync by the policy handler before a
            // response is returned here.
            var result = await _httpClient.SendAsync(request, cancellationToken);

            // Any status still unsuccessful after retries is thrown and then converted to a logged
            // null by the catch below.
            if (!result.IsSuccessStatusCode)
            {
                throw new Exception("Unable to retrieve secrets");
            }

            // If deserialization yields null, the member access on the next line throws, and the
            // catch handles it.
            var response = JsonHelper.Deserialize<SecretsResponse>(await result.Content.ReadAsStringAsync(cancellationToken))!;

            // ToDictionary throws on duplicate secret names, so a duplicate makes the whole call
            // return null.
            return response.Secrets.ToDictionary(s => s.Name, s => s.SecretVersion.Value);
        }
        catch (Exception e)
        {
            Logger.Error(e, "[HcpVaultSecretsClient.GetSecrets] Error retrieving secrets");
            return null;
        }
    }

    /// <summary>
    /// Posts a URL-encoded client_credentials form with the configured id and secret and returns
    /// the access token, or null after logging on any failure.
    /// </summary>
    public async Task<string?> AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var formUrlEncodedContent = new FormUrlEncodedContent([
                new KeyValuePair<string, string>("client_id", _options.ClientId),
                new KeyValuePair<string, string>("client_secret", _options.ClientSecret),
                new KeyValuePair<string, string>("audience", "https://api.Hashicorp.cloud"),
                new KeyValuePair<string, string>("grant_type", "client_credentials")
            ]);

            // Goes through the same client, so the token request gets the same retry policy and
            // TLS settings.
            var result = await _httpClient.PostAsync("https://auth.idp.Hashicorp.com/oauth2/token", formUrlEncodedContent, cancellationToken);

            if (!result.IsSuccessStatusCode)
            {
                throw new Exception("Unable to authenticate with Hashicorp Vault");
            }

            var response = JsonHelper.Deserialize<TokenResponse>(await result.Content.ReadAsStringAsync(cancellationToken))!;

            return response.AccessToken;
        }
        catch (Exception e)
        {
            Logger.Error(e, "[HcpVaultSecretsClient.AuthenticateAsync] Error authenticating with Hashicorp Vault");
            return null;
        }
    }

    #region Initializers

    /// <summary>
    /// Missing variables become empty strings, so construction still succeeds and the problem only
    /// surfaces as an authentication failure.
    /// </summary>
    private HcpVaultSecretsClientOptions InitOptions()
    {
        return new HcpVaultSecretsClientOptions
        {
            ClientId = System.Environment.GetEnvironmentVariable("HCP_CLIENT_ID") ?? string.Empty,
            ClientSecret = System.Environment.GetEnvironmentVariable("HCP_CLIENT_SECRET") ?? string.Empty,
            Organisation = System.Environment.GetEnvironmentVariable("HCP_ORGANISATION") ?? string.Empty
        };
    }

    /// <summary>
    /// Rethrows after logging, so a failure here makes the constructor throw.
    /// </summary>
    private HttpClient InitHttpClient()
    {
        try
        {
            var retryPolicy = CreateRetryPolicy();
            var socketHandler = CreateSocketsHttpHandler();
            var httpClient = CreateHttpClient(retryPolicy, socketHandler);

            AddDefaultHeaders(httpClient);

            return httpClient;
        }
        catch (Exception ex)
        {
            Logger?.Error(ex, "Error creating HttpClient");
            throw;
        }
    }

    private HttpClient CreateHttpClient(Polly.Retry.AsyncRetryPolicy<HttpResponseMessage> retryPolicy, SocketsHttpHandler socketHandler)
    {
        // The retry handler is outermost, so each attempt passes through the socket handler again
        // after a fixed 500 ms wait.
        var resilientHandler = new Microsoft.Extensions.Http.PolicyHttpMessageHandler(retryPolicy) { InnerHandler = socketHandler };

        return new HttpClient(resilientHandler)
        {
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower, // Uses HTTP2 if possible, falls back to HTTP1.1
            Timeout = ConnectionTimeout
        };
    }

    /// <summary>
    /// The assignments after the initializer set the values that take effect, including replacing
    /// SslOptions with the shared static options.
    /// </summary>
    private static SocketsHttpHandler CreateSocketsHttpHandler()
    {
        var socketHandler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            SslOptions = new SslClientAuthenticationOptions()
        };

        socketHandler.SslOptions = SslClientAuthenticationOptions;
        socketHandler.AllowAutoRedirect = false;
        // Pooled connections are closed after 60 minutes even while in use, and after 10 idle
        // minutes.
        socketHandler.PooledConnectionLifetime = TimeSpan.FromMinutes(PooledConnectionLifetime);
        socketHandler.PooledConnectionIdleTimeout = TimeSpan.FromMinutes(PooledConnectionIdleTimeout);
        socketHandler.MaxConnectionsPerServer = DefaultMaxConnectionsPerServer;
        socketHandler.AutomaticDecompression = DecompressionMethods.All;
        socketHandler.ConnectTimeout = ConnectionTimeout;
        socketHandler.ResponseDrainTimeout = ConnectionTimeout;
        // Allows extra HTTP/2 connections when one connection's stream limit is reached, still
        // capped at 10 per server.
        socketHandler.EnableMultipleHttp2Connections = true;
        // Cookies received persist in this instance's container and are sent on later requests
        // through the same client.
        socketHandler.CookieContainer = new CookieContainer();
        socketHandler.UseCookies = true;

        return socketHandler;
    }

    /// <summary>
    /// HandleTransientHttpError retries on HttpRequestException, any 5xx status and 408.
    /// </summary>
    private Polly.Retry.AsyncRetryPolicy<HttpResponseMessage> CreateRetryPolicy()
    {
        var retryCount = DefaultHttpRequestRetryCount;
        var retryInterval = TimeSpan.FromMilliseconds(DefaultHttpRequestRetryIntervalMs);

        return Polly.Extensions.Http.HttpPolicyExtensions
            .HandleTransientHttpError()
            .WaitAndRetryAsync(retryCount, _ => retryInterval);
    }

    /// <summary>
    /// Clears existing defaults before advertising brotli, gzip and deflate, all of which the
    /// handler's automatic decompression can decode.
    /// </summary>
    private void AddDefaultHeaders(HttpClient httpClient)
    {
        httpClient.DefaultRequestHeaders.Clear();
        httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));
        httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
        httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
    }

    #endregion

    #region Cleanup

    /// <summary>
    /// CancelPendingRequests aborts every in-flight request on the shared client, including ones
    /// started by other callers.
    /// </summary>
    private void DisposeHttpClient()
    {
        try
        {
            if (_httpClient != null)
            {
                _httpClient.CancelPendingRequests();
                _httpClient.Dispose();
            }
        }
        catch (Exception ex)
        {
            Logger?.Error(ex, "Error disposing HttpClient");
        }
    }

    /// <summary>
    /// The flag is set before disposal, so repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            DisposeHttpClient();
        }
    }

    /// <summary>
    /// Restricts TLS to 1.2 and 1.3, offers HTTP/2 before HTTP/1.1 in ALPN, refuses renegotiation,
    /// and requires encryption.
    /// </summary>
    private static SslClientAuthenticationOptions InitializeSslClientAuthenticationOptions()
    {
        return new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            AllowRenegotiation = false,
            ApplicationProtocols = [SslApplicationProtocol.Http2, SslApplicationProtocol.Http11],
            EncryptionPolicy = EncryptionPolicy.RequireEncryption
        };
    }

    #endregion
}
