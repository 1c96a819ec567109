/*
 * Sends URL inspection requests to the Search Console inspect endpoint and turns the outcomes into
 * UrlInspectionResult values instead of throwing. The constructor builds one HttpClient with
 * proxy, TLS and a retry handler, and each Inspect call posts the request as camelCase JSON
 * through it. Non-success responses go through BuildFailedResult, which turns the status code and
 * the JSON error body into a status and a message. A 429 response sets QuotaExceeded, and after
 * that, as after Dispose, Inspect returns at once without sending anything.
 */
using Microsoft.Extensions.Http;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;
using Polly;
using Polly.Extensions.Http;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.Proxy;

namespace Dalrotix.Core.Google.UrlInspect;

public sealed class UrlInspectionApiClient : IDisposable
{
    private readonly UrlInspectionApiOptions _options;
    private readonly ILogger _logger;
    private readonly RepeatedEventLog _repeatedEvents;
    /// <summary>
    /// Null until CreateHttpClientArgs succeeds. If building the client throws, it stays null, and
    /// the null-forgiving call in Inspect then throws inside the try, giving a Failed result.
    /// </summary>
    private HttpClient? _httpClient;
    /// <summary>
    /// Resolved once in the constructor, so the endpoint is fixed for the lifetime of the client.
    /// </summary>
    private readonly Uri _uri;
    private static string InspectApiUrl => Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://searchconsole.googleapis.com/v1/urlInspection/index:inspect");

    /// <summary>
    /// Passed both as the Serilog message template and to RepeatedEventLog.ShouldLog.
    /// </summary>
    internal const string InspectFailedTemplate =
        "URL Inspection Api inspection request failed for {Url}";
    
    /// <summary>
    /// Set by the first 429 response and not cleared anywhere in this class, so a single rate-limit
    /// response stops every later request from this instance.
    /// </summary>
    public bool QuotaExceeded { get; private set; }

    public bool Disposed { get; private set; }

    public UrlInspectionApiClient(UrlInspectionApiOptions options, RepeatedEventLog? repeatedEvents = null)
    {
        _options = options;
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        _logger = options.Logger?.ForContext<UrlInspectionApiClient>();
        _uri = new Uri(InspectApiUrl);
        // The access token and proxy settings are captured here, so later changes to the options
        // object do not reach the client.
        CreateHttpClientArgs();
    }
    
    public async ValueTask<UrlInspectionResult> Inspect(UrlInspectionRequest urlInspectionRequest)
    {
        // Checked before QuotaExceeded, so a disposed client reports Disposed even after a 429.
        if (Disposed)
        {
            return new UrlInspectionResult
            {
                Status = UrlInspectFetchStatus.Disposed
            };
        }

        if (QuotaExceeded)
        {
            return new UrlInspectionResult
            {
                Status = UrlInspectFetchStatus.QuotaExceeded
            };
        }

        try
        {
            using var response = await _httpClient!.PostAsJsonAsync(
                _uri,
                urlInspectionRequest, 
                JsonSerializerOptions,
                _options.CancellationToken)
                .ConfigureAwait(false);

            // With AllowAutoRedirect off, 3xx responses also land here and come back as Failed.
            if (!response.IsSuccessStatusCode)
            {
                var failed = await BuildFailedResult(response, JsonSerializerOptions, _options.CancellationToken)
                    .ConfigureAwait(false);

                // 429 is not in Polly's transient set, so it arrives here without retries. The
                // flag makes every later call short-circuit.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    QuotaExceeded = true;
                }

                return failed;
            }
            
            var result = await response.Content.ReadFromJsonAsync<UrlInspectionResult>(JsonSerializerOptions, _options.CancellationToken)
                .ConfigureAwait(false);

            // The body supplies only inspectionResult, so the status and the HTTP code are filled
            // in here.
            result.Status = UrlInspectFetchStatus.Successful;
            result.HttpStatusCode = response.StatusCode;
            
            return result;

        }
        catch (Exception e)
        {
            // Errors left after retries run out, cancellation through the options token,
            // cancellations caused by Dispose, and body-parsing errors all end here as Failed.
            // They are logged only when a logger was supplied.
            if (_logger is not null)
            {
                LogInspectFailure(_logger, _repeatedEvents, e, urlInspectionRequest.InspectionUrl);
            }

            return new UrlInspectionResult
            {
                Status = UrlInspectFetchStatus.Failed
            };
        }
    }

    internal static void LogInspectFailure(Serilog.ILogger logger, RepeatedEventLog repeatedEvents, Exception exception, string? url)
    {
        // When ShouldLog returns false, nothing is written for this failure.
        if (!repeatedEvents.ShouldLog(logger, InspectFailedTemplate, exception))
        {
            return;
        }
        
        // Timeouts, cancellations and transport errors are logged as warnings. Anything else, such
        // as a JSON parse error, is logged as an error.
        if (exception is TaskCanceledException or HttpRequestException)
        {
            logger.Warning(exception, InspectFailedTemplate, url);
        }
        else
        {
            logger.Error(exception, InspectFailedTemplate, url);
        }
    }

    internal static async Task<UrlInspectionResult> BuildFailedResult(
        HttpResponseMessage response,
        JsonSerializerOptions jsonOptions,
        CancellationToken cancellationToken)
    {
        UrlInspectionErrorResponse? error = null;

        // MediaType excludes parameters, so "application/json; charset=UTF-8" still matches. Other
        // bodies, such as HTML, are not parsed, and Error then ends up null.
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            error = await response.Content
                .ReadFromJsonAsync<UrlInspectionErrorResponse>(jsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }

        var detail = error?.Error?.Details?.FirstOrDefault();

        // Error prefers the first detail's Reason over the top-level Message. For example, a 403
        // body with details [{reason: R}] and message M yields Status Forbidden, Error R and
        // HttpStatusCode 403.
        return new UrlInspectionResult
        {
            Status = response.StatusCode switch
            {
                HttpStatusCode.Forbidden => UrlInspectFetchStatus.Forbidden,
                HttpStatusCode.Unauthorized => UrlInspectFetchStatus.Unauthorized,
                HttpStatusCode.TooManyRequests => UrlInspectFetchStatus.QuotaExceeded,
                _ => UrlInspectFetchStatus.Failed
            },
            Error = detail?.Reason ?? error?.Error?.Message,
            HttpStatusCode = response.StatusCode
        };
    }

    public void Dispose()
    {
        // Set before disposing, so calls that arrive afterwards return Disposed instead of using
        // the disposed client.
        Disposed = true;
        DisposeHttpClient();
    }
    
    private void CreateHttpClientArgs()
    {
        // Releases any earlier client before a new one is built.
        DisposeHttpClient();
        
        try
        {
            var proxy = ProxyFactory.Create(_options.LocalProxyPort, _options.ProxyHost, _options.ProxyPort, _options.ProxyUsername, _options.ProxyPassword);
            
            // Connections are recycled after five minutes so a long-lived client picks up DNS
            // changes. Redirects are not followed, and the proxy is used only when ProxyFactory
            // returns one.
            var socketHandler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                Proxy = proxy,
                UseProxy = proxy is not null,
                ConnectTimeout = TimeSpan.FromSeconds(60),
                AllowAutoRedirect = false,
                SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                {
                    EnabledSslProtocols = MacOsTlsBackend.PreferredProtocols
                }
            };

            // Apply Polly retries on the outside, so transient transport-level failures
            // (SocketException, HttpRequestException, etc) are retried before the request
            // reaches the proxy.
            _httpClient = new HttpClient(BuildHandlerChain(socketHandler));

            // HTTP/2 is preferred, with fallback to HTTP/1.1 if the server doesn't support it.
            _httpClient.DefaultRequestVersion = HttpVersion.Version20;
            _httpClient.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;

            // Clears the defaults, then adds the bearer token that every request from this client
            // carries.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {_options.AccessToken}");
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", $"text/json");
        }
        catch (Exception e)
        {
            _logger?.Error(e, "Error creating UrlInspectApi HttpClient");
        }
    }

    internal static HttpMessageHandler BuildHandlerChain(SocketsHttpHandler socketHandler)
    {
        // HandleTransientHttpError covers HttpRequestException, 5xx and 408. There are up to 10
        // retries, each waiting 2^n·100 ms plus 0–99 ms of jitter: about 200 ms before the first
        // retry, 400 ms before the second, and about 102 s before the tenth.
        var retryPolicy = HttpPolicyExtensions
            .HandleTransientHttpError()
            .WaitAndRetryAsync(10, retryAttempt => TimeSpan.FromMilliseconds(
                Math.Pow(2, retryAttempt) * 100 + Random.Shared.Next(0, 100)
            ));

        return new PolicyHttpMessageHandler(retryPolicy)
        {
            InnerHandler = socketHandler
        };
    }

    private void DisposeHttpClient()
    {
        try
        {
            if (_httpClient is not null)
            {
                // Cancelling first makes in-flight Inspect calls fail with a cancellation
                // exception, which they catch and return as Failed.
                _httpClient.CancelPendingRequests();
                _httpClient.Dispose();
            }

        }
        catch (Exception e)
        {
            _logger?.Error(e, "Error disposing LicenseClient HttpClient");
        }
    }

    /// <summary>
    /// A single shared instance, so serializer metadata is cached across requests.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSerializerOptions = InitJsonSerializerOptions();

    private static JsonSerializerOptions InitJsonSerializerOptions()
    {
        // Camel-case naming writes inspectionUrl, siteUrl and languageCode, null fields are
        // omitted, and enums are read and written by name. The same options parse both success
        // bodies and error bodies.
        return new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            IgnoreReadOnlyProperties = true,
            NumberHandling = JsonNumberHandling.WriteAsString,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            Converters =
            {
                new JsonStringEnumConverter()
            }
        };
    }
}
