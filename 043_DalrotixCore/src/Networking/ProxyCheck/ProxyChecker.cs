/*
 * Finds the machine's public IP address through the desktop API, asks an external proxy-check
 * service whether that address is a proxy or VPN, and records the answer as global log properties.
 * EnrichLogsWithProxyAndVpnInfo drives this: it calls CheckForProxyOrVpnConnection, which
 * refreshes PublicIpAddress on the shared config and then either reuses the static cached result
 * or calls CheckAsync, whose JSON goes through ParseJson and ParseIpResult. All requests share one
 * HttpClient per instance, built in the constructor with a retry handler and released by Dispose.
 * Failures are logged and turned into Error results or null rather than thrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using Microsoft.Extensions.Http;
using Polly;
using Polly.Extensions.Http;
using Dalrotix.Common.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.Common.Utilities;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Networking.ProxyCheck;

public class ProxyChecker : IEgressIpResolver, IDisposable
{
    /// <summary>
    /// Shared configuration object; this class writes PublicIpAddress back into it, so other
    /// holders of the same config see the refreshed address.
    /// </summary>
    private readonly DalrotixConfig _dalrotixConfig;

    /// <summary>
    /// Milliseconds, so 20 seconds; used below for both the connect timeout and the response drain
    /// timeout.
    /// </summary>
    public const int MaxInternalReadWriteTimeout = 20000;
    /// <summary>
    /// Caps a buffered response body at 100,000,000 bytes.
    /// </summary>
    public const int MaxResponseContentBufferSize = 100000000;

    /// <summary>
    /// Stays null if InitHttpClient throws while building the client.
    /// </summary>
    private HttpClient? _httpClient;

    /// <summary>
    /// Static, so one cached result is shared by every instance. CheckForProxyOrVpnConnection
    /// writes it and reads it back to skip repeat checks while the public address is unchanged.
    /// </summary>
    public static ProxyCheckResult? ProxyCheckResult { get; private set; }

    /// <summary>
    /// Built once per process and assigned to the handler of every client this class creates.
    /// </summary>
    private static readonly SslClientAuthenticationOptions SslClientAuthenticationOptions =
        InitializeSslClientAuthenticationOptions();

    private readonly ILokiLogger _logger;
    /// <summary>
    /// Logger bound to this type for this class's own messages; _logger is kept separately because
    /// the global enrich properties are set on it.
    /// </summary>
    private readonly ILogger _log;

    public ProxyChecker(DalrotixConfig dalrotixConfig, ILokiLogger logger)
    {
        _dalrotixConfig = dalrotixConfig;
        _logger = logger;
        _log = logger.ForContext(GetType());
        // The client is created eagerly, so GetIpAddressAsync and CheckAsync can be called
        // straight after construction.
        InitHttpClient();
    }

    /// <summary>
    /// Check an IP address for Proxy or VPN endpoint
    /// </summary>
    /// <see href="https://proxycheck.io/api/"/>
    /// <param name="ipAddress">IP Address</param>
    /// <returns></returns>
    public async Task<ProxyCheckResult> CheckAsync(string ipAddress)
    {
        var result = new ProxyCheckResult();

        // An empty address returns an Error result without making any network call.
        if (string.IsNullOrEmpty(ipAddress))
        {
            result.Status = StatusResult.Error;
            result.Error = "The IP Address passed into proxy checker was null or empty.";
            _log.Error("The IP Address passed into proxy checker was null or empty.");
            return result;
        }

        try
        {
            // Pooled builder; the finally block below hands it back to the pool whether the
            // request succeeds, fails or returns early.
            var apiUrl = ObjectPools.StringBuilderPool.Get();

            try
            {
                // NOTE: We use http due to a cert issue with https.
                apiUrl.Append("http://proxycheck.io/v2/");
                // The request path is the v2 endpoint followed by the raw address, with the fixed
                // query string appended next.
                apiUrl.Append(ipAddress);
                
                // Currently we limit the data returned by flagging queries with "vpn=3", "risk=1",
                // "port=1", "seen=1", "days=7", "time=1", "cur=0", "p=0". By default p=1 which checks
                // against our 500+ known proxy providers.
                // Again we use vpn=3 given we're interested in this information but don't desire the
                // known proxy provider checking that occurs by default for p=1 (this can lead to
                // further costs depending on the IP address).
                // We also use days=7 as that seems reasonable for a timeframe on whether a connection
                // may have been known to be a VPN (eg seen previously).
                apiUrl.Append("?vpn=3&asn=1&risk=1&port=1&seen=1&days=7&&time=1&cur=0&p=0");
                
                // Any exception here, including one raised after all retries are used up, is
                // caught by the inner catch and falls through to the Error status below.
                using var response = await _httpClient.GetAsync(apiUrl.ToString()).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // ParseJson fills in and returns the same result instance created at the top
                    // of this method.
                    return ParseJson(result, json, ipAddress);
                }
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Failed to check if {IpAddress} was a Proxy or VPN.", ipAddress);
            }
            finally
            {
                ObjectPools.Return(apiUrl);
            }

            // Reached after a non-success status code or a caught request exception, both of which
            // leave the same generic error text.
            result.Status = StatusResult.Error;
            result.Error = "Failed to check if IP Address was a Proxy or VPN.";
        }
        catch (Exception ex)
        {
            // Only failures outside the inner try reach this catch, such as getting the builder
            // from the pool or returning it.
            result.Status = StatusResult.Error;
            result.Error = "Failed to get IP Address";
            _log.Error(ex, "Failed to get IP Address for {IpAddress}", ipAddress);
        }

        return result;
    }
    
    /// <summary>
    /// Reads the top-level JSON keys. "status" is parsed case-insensitively into StatusResult,
    /// "query time" is skipped, and every other key is offered to ParseIpResult as a possible
    /// address entry. Each key is handled in its own try, so one bad entry is logged and the rest
    /// are still read. A document that fails to parse at all leaves the result as it was, with
    /// status Unknown. For example, a body holding status "ok" and one address object ends with
    /// Status OK and one entry in Results.
    /// </summary>
    private ProxyCheckResult ParseJson(
        ProxyCheckResult result,
        string json,
        string ipAddress)
    {
        // An empty body sets Error but leaves Error text unset, unlike the failure paths in
        // CheckAsync.
        if (string.IsNullOrEmpty(json))
        {
            _log.Warning("Proxy check JSON was null or empty for {IpAddress}", ipAddress);
            result.Status = StatusResult.Error;
            return result;
        }

        try
        {
            var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(json);
            foreach (var token in jsonObject)
            {
                try
                {
                    switch (token.Key)
                    {
                        case "status":
                            // An unrecognised status string leaves the previous status, which is
                            // Unknown unless set earlier in the same document.
                            if (Enum.TryParse((string?)token.Value, true, out StatusResult sr))
                            {
                                result.Status = sr;
                            }

                            break;
                        case "query time":     
                            break;
                        default:
                            ParseIpResult(token, result, ipAddress);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _log.ForContext("TokenKey", token.Key)
                        .Warning(ex, "Error parsing json token in proxy check for {IpAddress}", ipAddress);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Error parsing proxy check for {IpAddress}", ipAddress);
        }

        return result;
    }

    /// <summary>
    /// Turns one top-level key/value pair into an IpResult. Keys that do not parse as an IP address
    /// and values that are not JSON objects are skipped silently, so extra top-level metadata is
    /// ignored. Unknown inner keys are ignored too. Each inner field sits in its own try, so a
    /// failing conversion leaves only that field at its default.
    /// </summary>
    private void ParseIpResult(
        KeyValuePair<string, Newtonsoft.Json.Linq.JToken?> token,
        ProxyCheckResult result,
        string ipAddress)
    {
        if (token.Key == null)
        {
            _log.Error("Token key is null in proxy check for {IpAddress}", ipAddress);
            return;
        }

        if (token.Value == null)
        {
            _log.ForContext("TokenKey", token.Key)
                .Error("Token value is null in proxy check for {IpAddress}", ipAddress);
            return;
        }
        
        if (!IPAddress.TryParse(token.Key, out var ip))
        {
            return;
        }

        if (token.Value is not Newtonsoft.Json.Linq.JObject jsonObject)
        {
            return;
        }

        var ipResult = new IpResult();

        foreach (var innerToken in jsonObject)
        {
            try
            {
                var innerValue = innerToken.Value?.ToString();

                switch (innerToken.Key)
                {
                    case "asn":
                        ipResult.Asn = innerValue;
                        break;
                    case "provider":
                        ipResult.Provider = innerValue;
                        break;
                    case "country":
                        ipResult.Country = innerValue;
                        break;
                    case "latitude":
                        ipResult.Latitude = innerValue;
                        break;
                    case "longitude":
                        ipResult.Longitude = innerValue;
                        break;
                    case "isocode":
                        ipResult.ISOCode = innerValue;
                        break;
                    case "city":
                        ipResult.City = innerValue;
                        break;
                    case "proxy":
                        // A missing value counts as "no". Only "yes", in any case, sets true; any
                        // other text leaves the flag false, and the "vpn" case below behaves the
                        // same way.
                        var proxyVal = innerValue ?? "no";
                        ipResult.IsProxy = proxyVal.Equals("yes", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "vpn":
                        var vpnVal = innerValue ?? "no";
                        ipResult.IsVpn = vpnVal.Equals("yes", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "type":
                        ipResult.ProxyType = innerValue;
                        break;
                    case "port":
                        // Uses the invariant culture so the result does not depend on the
                        // machine's locale; text that is not an integer throws and is caught
                        // below, leaving Port null.
                        ipResult.Port = Convert.ToInt32(innerValue, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "last seen human":
                        ipResult.LastSeenHuman = innerValue;
                        break;
                    case "last seen unix":
                        ipResult.LastSeenUnix = Convert.ToInt64(innerValue, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "error":
                        ipResult.ErrorMessage = innerValue;
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.ForContext("TokenKey", innerToken.Key)
                    .Warning(ex, "Error parsing inner json token in proxy check for {IpAddress}", ipAddress);
            }
        }

        // Dictionary.Add throws if the same address is already present; ParseJson's per-token
        // catch then logs it and the earlier entry is kept.
        result.Results.Add(ip, ipResult);
    }

    /// <summary>
    /// Check if we have a Proxy or VPN connection
    /// </summary>
    /// <returns></returns>
    private async Task<ProxyCheckResult?> CheckForProxyOrVpnConnection()
    {
        if (string.IsNullOrEmpty(_dalrotixConfig.PublicIpAddress))
        {
            // If we have not stored the publicIpAddress when checking for Proxy or VPN connection store
            // It here so that we can use it later
            _dalrotixConfig.PublicIpAddress = GetIpAddress();
        }
        else
        {
            // Record the previously set public IP address, then get the latest

            var previousIpAddress = _dalrotixConfig.PublicIpAddress;
            _dalrotixConfig.PublicIpAddress = GetIpAddress();

            // PERF: Avoid re-running the ProxyCheck on every crawl run on the off-chance the
            // public ip address has changed
            if (ProxyCheckResult is { Results.Count: > 0 }
                && !string.IsNullOrEmpty(_dalrotixConfig.PublicIpAddress)
                && !string.IsNullOrEmpty(previousIpAddress)
                && previousIpAddress.Equals(_dalrotixConfig.PublicIpAddress, StringComparison.OrdinalIgnoreCase))
            {
                return ProxyCheckResult;
            }
        }

        // The cloud check comes after the address refresh, so PublicIpAddress is still updated in
        // cloud mode.
        if (_dalrotixConfig.IsCloud)
        {
            // Return default IpResult for cloud env.
            return new ProxyCheckResult { Status = StatusResult.OK };
        }

        if (!string.IsNullOrEmpty(_dalrotixConfig.PublicIpAddress))
        {
            try
            {
                ProxyCheckResult = await CheckAsync(_dalrotixConfig.PublicIpAddress).ConfigureAwait(false);

                // A non-OK status is only logged; it is still stored in the cache and returned.
                if (ProxyCheckResult is not null && ProxyCheckResult.Status != StatusResult.OK)
                {
                    _log.Warning(
                        "Proxy check returned a status of {Status} for {IpAddress}",
                        ProxyCheckResult.Status,
                        _dalrotixConfig.PublicIpAddress);
                }

                return ProxyCheckResult;
            }
            catch (Exception ex)
            {
                _log?.Error(ex, "Proxy and VPN connection check failed for {IpAddress}", _dalrotixConfig.PublicIpAddress);
            }
        }

        return new ProxyCheckResult { Error = "Failed", Status = StatusResult.Error };
    }

    /// <summary>
    /// Enrich logs with Proxy and VPN information
    /// </summary>
    /// <remarks>
    /// All these properties are wrapped in exception handling to ensure nothing breaks
    /// </remarks>
    /// <returns></returns>
    public async ValueTask<ProxyCheckResult?> EnrichLogsWithProxyAndVpnInfo()
    {
        ProxyCheckResult? proxyVpnCheckResult = null;
        try
        {
            if (_dalrotixConfig.IsCloud)
            {
                _dalrotixConfig.PublicIpAddress = GetIpAddress();
                return new ProxyCheckResult { Status = StatusResult.OK };
            }

            proxyVpnCheckResult = await CheckForProxyOrVpnConnection().ConfigureAwait(false);

            _logger.AddGlobalEnrichProperty("Proxy", "No");
            _logger.AddGlobalEnrichProperty("VPN", "No");

            // Status must be OK and at least one address entry must exist before any flag is read;
            // only the first entry is used.
            if (proxyVpnCheckResult.Status == StatusResult.OK && proxyVpnCheckResult.Results.Count > 0)
            {
                var ipResult = proxyVpnCheckResult.Results.Values.FirstOrDefault();
                if (ipResult != null)
                {
                    if (ipResult.IsVpn)
                        _logger.AddGlobalEnrichProperty("VPN", "Yes");

                    if (ipResult.IsProxy)
                        _logger.AddGlobalEnrichProperty("Proxy", "Yes");
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error whilst enriching logger with Proxy and VPN information for {IpAddress}", _dalrotixConfig.PublicIpAddress);
        }

        return proxyVpnCheckResult;
    }
    
    /// <summary>
    /// Get the public IP address of the machine
    /// </summary>
    /// <returns></returns>
    private string? GetIpAddress()
    {
        try
        {
            using var timeout = new CancellationTokenSource();
            timeout.CancelAfter(TimeSpan.FromSeconds(60));

            var task = Task.Run(async () =>
            {
                return await GetIpAddressAsync().ConfigureAwait(false);
            }, timeout.Token);

            // Synchronously wait for the task to complete or be canceled
            task.Wait(timeout.Token);
            return task.Result;
        }
        catch (Exception ex)
        {
            _log?.Warning(ex, "Proxy and VPN connection check failed.");
        }
        return null;
    }

    /// <summary>
    /// Gets the public IP address asynchronously by calling the DalrotixLicensing Web API GetIpAddress endpoint.
    /// </summary>
    /// <returns></returns>
    public async Task<string?> GetIpAddressAsync()
    {
        Uri? getIpAddressUrl = null;
        try
        {
            // The relative path is resolved against the base URL by Uri rules, so a base path
            // whose last segment lacks a trailing slash has that segment replaced rather than
            // extended.
            getIpAddressUrl = new Uri(new Uri(BackendEnvironment.DesktopApiBaseUrl), "api/ServerAuth/GetIpAddress");
            using var response = await _httpClient!.GetAsync(getIpAddressUrl).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var ipAddress = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The IP address is returned as a JSON string, so we need to remove the double quotes
                return ipAddress.Trim('"');
            }

            // Reached only for non-success status codes; the code is logged and null is returned
            // below.
            _log.Error("Failed to get IP Address from the Dalrotix Licensing server. Status code: {StatusCode}", response.StatusCode);
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Error getting the IP Address from the Dalrotix Licensing server at {Url}", getIpAddressUrl);
        }

        return null;
    }

    /// <summary>
    /// Cancels in-flight requests before disposing. Errors are logged and not thrown, so Dispose
    /// and InitHttpClient cannot fail here.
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
            _log?.Error(ex, "Error disposing ProxyChecker HttpClient");
        }
    }

    private void InitHttpClient()
    {
        // Any previous client is disposed first, so calling this again replaces the client rather
        // than leaking it.
        DisposeHttpClient();

        try
        {
            // https://github.com/App-vNext/Polly/wiki/Retry#abandoning-retries-early
            var httpRetry = HttpPolicyExtensions
                .HandleTransientHttpError()
                .WaitAndRetryAsync(
                    10,
                    _ => TimeSpan.FromMilliseconds(500));

            // The initializer values are set again below. The fresh SslOptions object is replaced
            // by the shared static options, so only the later assignments matter.
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.All,
                SslOptions = new SslClientAuthenticationOptions()
            };

            // The more aggressive max connection settings seem to kill resource use https://github.com/ConcourseIO/concourse/issues/1767
            // Default max connections per endpoint = int.MaxValue
            handler.SslOptions = SslClientAuthenticationOptions;
            handler.AllowAutoRedirect = false;
            // Pooled connections are recycled after 60 minutes and closed after 10 idle minutes;
            // together with the 500-connection cap, these apply per server.
            handler.PooledConnectionLifetime = TimeSpan.FromMinutes(60);
            handler.PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10);
            handler.MaxConnectionsPerServer = 500;
            handler.AutomaticDecompression = DecompressionMethods.All;
            handler.ConnectTimeout = TimeSpan.FromMilliseconds(MaxInternalReadWriteTimeout);
            handler.ResponseDrainTimeout = TimeSpan.FromMilliseconds(MaxInternalReadWriteTimeout);
            handler.EnableMultipleHttp2Connections = true;
            handler.CookieContainer = new System.Net.CookieContainer();
            handler.UseCookies = true;

            // The policy handler wraps the socket handler, so every retry reuses the same
            // connection pool and TLS settings.
            var retryPolicy = new PolicyHttpMessageHandler(httpRetry)
            {
                InnerHandler = handler
            };

            // HTTP/2 is preferred but lower versions are accepted. For plain http URLs such as the
            // proxy-check request, this policy ends up on HTTP/1.1.
            _httpClient = new HttpClient(retryPolicy)
            {
                DefaultRequestVersion = HttpVersion.Version20,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };
            _httpClient.MaxResponseContentBufferSize = MaxResponseContentBufferSize;
            // Overall timeout for the request.
            _httpClient.Timeout = new TimeSpan(0, 120, 0);
            _httpClient.DefaultRequestHeaders.Clear();
            // These Accept-Encoding values match the Brotli, gzip and deflate decompression
            // enabled on the handler, so compressed bodies arrive already decoded.
            _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));
            _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            _httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 7 Build/MOB30X) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/75.0.3765.0 Safari/537.36");
        }
        catch (Exception ex)
        {
            // After a failure, _httpClient keeps whatever value it had before: null on first
            // construction, or the client that was just disposed.
            _log?.Error(ex, "Error creating ProxyChecker HttpClient");
        }
    }

    /// <summary>
    /// Protocol versions come from MacOsTlsBackend.PreferredProtocols. ALPN offers HTTP/2 ahead of
    /// HTTP/1.1, renegotiation is refused and encryption is required. A null CipherSuitesPolicy
    /// leaves cipher choice to the operating system.
    /// </summary>
    private static SslClientAuthenticationOptions InitializeSslClientAuthenticationOptions()
    {
        // Note:
        // 1. The client will negotiate a protocol version less than this maximum.
        // 2. We are configuring SSLProtocols independently from AppContext.SetSwitch so that we can get more readable
        // telemetry from protocol negotiation failures.
        return new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = MacOsTlsBackend.PreferredProtocols,

            AllowRenegotiation = false,
            ApplicationProtocols =
            [
                SslApplicationProtocol.Http2,
                SslApplicationProtocol.Http11
            ],

            EncryptionPolicy = EncryptionPolicy.RequireEncryption,
            CipherSuitesPolicy = null
        };
    }

    public void Dispose()
    {
        // Only the HttpClient is released; the static ProxyCheckResult cache outlives the
        // instance.
        DisposeHttpClient();
    }
}
