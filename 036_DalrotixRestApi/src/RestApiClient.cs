using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Primitives;
using Polly;
using Polly.Retry;
using Serilog;
using Dalrotix.Json;
using Dalrotix.RestApi.Abstractions;
using SslProtocols = System.Security.Authentication.SslProtocols;

namespace Dalrotix.RestApi;

public sealed class RestApiClient : IDisposable
{
    private const string ProblemDetailsContentType = "application/problem+json";
    private const int MaxReadWriteTimeout = 120_000; // 2 minutes

    // Should be slightly longer than the max read/write, because this is the max time allowed
    // from the API to respond and then the full body to be copied.
    private const int CancellationReadWriteTimeout = 130_000; // Slightly longer than MaxReadWriteTimeout

    private const int PooledConnectionLifetime = 60;
    private const int PooledConnectionIdleTimeout = 10;
    private const int DefaultHttpRequestRetryCount = 10;
    private const int DefaultHttpRequestRetryIntervalMs = 500;
    private const int DefaultMaxConnectionsPerServer = 10;

    private bool _isDisposed;
    private readonly HttpClient _httpClient;

    public ILogger Logger { get; }
    public IRestApiClientOptions Options { get; }

    public HttpClient HttpClient => _httpClient;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="options">Client Options to configure the client</param>
    /// <param name="logger">Logger to use inside the client</param>
    /// <exception cref="ArgumentNullException">Exception is thrown if options or logger are null</exception>
    public RestApiClient(IRestApiClientOptions options, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        Options = options;
        Logger = logger;

        // A supplied HttpClient is used as it stands, without the retry policy, handler settings,
        // base address or timeout that InitHttpClient would apply.
        if (options.HttpClient != null)
        {
            _httpClient = options.HttpClient;
            AddDefaultHeaders(_httpClient);
        }

        if(_httpClient == null)
        {
            _httpClient = InitHttpClient();
        }
    }

    /// <summary>
    /// Sends a GET HTTP request to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> GetAsync<TResult>(string requestUri, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult>(requestUri, HttpMethod.Get, cancellationToken);
    }

    /// <summary>
    /// Sends a POST HTTP request with a JSON payload in the request body to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <typeparam name="TData">The type of the request body data.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="data">The payload to be sent as JSON in the request body.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> PostWithJsonAsync<TResult, TData>(string requestUri, TData data, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult, TData>(requestUri, HttpMethod.Post, data, cancellationToken);
    }

    /// <summary>
    /// Sends a POST HTTP request without a JSON payload in the request body to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> PostAsync<TResult>(string requestUri, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult>(requestUri, HttpMethod.Post, cancellationToken);
    }

    /// <summary>
    /// Sends a PUT HTTP request with a JSON payload in the request body to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <typeparam name="TData">The type of the request body data.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="data">The payload to be sent as JSON in the request body.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> PutWithJsonAsync<TResult, TData>(string requestUri, TData data, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult, TData>(requestUri, HttpMethod.Put, data, cancellationToken);
    }

    /// <summary>
    /// Sends a PUT HTTP request without a JSON payload in the request body to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> PutAsync<TResult>(string requestUri, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult>(requestUri, HttpMethod.Put, cancellationToken);
    }

    /// <summary>
    /// Sends a DELETE HTTP request with a JSON payload in the request body to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <typeparam name="TData">The type of the request body data.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="data">The payload to be sent as JSON in the request body.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> DeleteWithJsonAsync<TResult, TData>(string requestUri, TData data, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult, TData>(requestUri, HttpMethod.Delete, data, cancellationToken);
    }

    /// <summary>
    /// Sends a DELETE HTTP request without a JSON payload in the request body to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> DeleteAsync<TResult>(string requestUri, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult>(requestUri, HttpMethod.Delete, cancellationToken);
    }

    /// <summary>
    /// Sends a PATCH HTTP request with a JSON payload in the request body to the configured API endpoint.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <typeparam name="TData">The type of the request body data.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="data">The payload to be sent as JSON in the request body.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    public async Task<IRestApiResult<TResult>> PatchWithJsonAsync<TResult, TData>(string requestUri, TData data, CancellationToken cancellationToken = default) where TResult : class
    {
        return await SendAsync<TResult, TData>(requestUri, HttpMethod.Patch, data, cancellationToken);
    }

    /// <summary>
    /// Internal method to send an HTTP request with optional JSON payload.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <typeparam name="TData">The type of the request payload.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="method">The HTTP method to use for the request.</param>
    /// <param name="payload">Optional JSON payload.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    private async Task<IRestApiResult<TResult>> SendAsync<TResult, TData>(string requestUri, HttpMethod method, TData payload = default, CancellationToken cancellationToken = default) where TResult : class
    {
        var result = new RestApiResult<TResult>();
        var sw = Stopwatch.StartNew();
        try
        {
            using var message = new HttpRequestMessage(method, requestUri);
            // A null payload sends no body at all, so a JSON null is never written; value-type
            // payloads are always sent, even when they hold their default.
            if (payload != null)
            {
                message.Content = JsonContent.Create(payload, mediaType: null, Options.JsonSerializerOptions);
            }

            // This 130 s limit applies per call, on top of HttpClient.Timeout, and covers both the
            // send and reading the whole body, so it stays just above the 120 s connect and drain
            // limits.
            using var timeoutCts = new CancellationTokenSource(CancellationReadWriteTimeout);
            // Linking the caller's token with the timeout lets the catch blocks below tell a
            // caller cancellation apart from a timeout by checking only the caller's token.
            using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            using var response = await _httpClient.SendAsync(message, combinedCts.Token);

            var content = await response.Content.ReadAsStringAsync(combinedCts.Token);
            result.ContentType = response.Content.Headers.ContentType?.MediaType;
            result.StatusCode = response.StatusCode;
            sw.Stop();

            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} completed in {ElapsedMs}ms with status {StatusCode}", method, requestUri, sw.ElapsedMilliseconds, response.StatusCode);

            if (!response.IsSuccessStatusCode)
            {
                // A problem+json body is parsed into Problem and Error is left null; any other
                // failing body is kept as raw text in Error.
                if (response.Content.Headers.ContentType?.MediaType?.Equals(ProblemDetailsContentType, StringComparison.OrdinalIgnoreCase) == true)
                {
                    result.Problem = content.Deserialize<ProblemDetails>();
                    return result;
                }

                result.Error = content;
                return result;
            }

            // IsSuccess is set only after GetResult returns, so a body that fails to deserialize
            // ends in the general catch with IsSuccess false.
            result.Result = GetResult<TResult>(content, response);
            result.IsSuccess = true;
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} cancelled after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            result.Error = "Operation Canceled";
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} timed out after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            Logger.Error("[RestApiClient.SendAsync] Error calling {Method} {Uri}", method, requestUri);
            result.Error = "Operation Canceled";
        }
        catch(Exception ex)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} failed after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            Logger.Error(ex, "[RestApiClient.SendAsync] Error calling {Method} {Uri}", method, requestUri);
            result.Exception = ex;
        }

        return result;
    }

    /// <summary>
    /// Internal method to send an HTTP request without a JSON payload.
    /// </summary>
    /// <typeparam name="TResult">The expected response type.</typeparam>
    /// <param name="requestUri">The relative URI of the endpoint.</param>
    /// <param name="method">The HTTP method to use for the request.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>A task representing the API response.</returns>
    private async Task<IRestApiResult<TResult>> SendAsync<TResult>(string requestUri, HttpMethod method, CancellationToken cancellationToken = default) where TResult : class
    {
        var result = new RestApiResult<TResult>();
        var sw = Stopwatch.StartNew();
        try
        {
            using var message = new HttpRequestMessage(method, requestUri);
            using var timeoutCts = new CancellationTokenSource(CancellationReadWriteTimeout);
            using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            using var response = await _httpClient.SendAsync(message, combinedCts.Token);

            var content = await response.Content.ReadAsStringAsync(combinedCts.Token);
            result.ContentType = response.Content.Headers.ContentType?.MediaType;
            result.StatusCode = response.StatusCode;
            // The headers object belongs to the response, which is disposed when this method
            // returns, so callers read it after disposal.
            result.Headers = response.Headers;
            sw.Stop();

            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} completed in {ElapsedMs}ms with status {StatusCode}", method, requestUri, sw.ElapsedMilliseconds, response.StatusCode);

            if (!response.IsSuccessStatusCode)
            {
                if (response.Content.Headers.ContentType?.MediaType?.Equals(ProblemDetailsContentType, StringComparison.OrdinalIgnoreCase) == true)
                {
                    result.Problem = content.Deserialize<ProblemDetails>();
                    return result;
                }

                result.Error = content;
                return result;
            }

            result.Result = GetResult<TResult>(content, response);
            result.IsSuccess = true;
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} cancelled after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            result.Error = "Operation Canceled";
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} timed out after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            Logger.Error("[RestApiClient.SendAsync] Error calling {Method} {Uri}", method, requestUri);
            result.Error = "Operation Canceled";
        }
        catch(Exception ex)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendAsync] {Method} {Uri} failed after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            Logger.Error(ex, "[RestApiClient.SendAsync] Error calling {Method} {Uri}", method, requestUri);
            result.Exception = ex;
            result.Error = ex.Message;
        }

        return result;
    }

    //Method for sending a request without payload data (with method Get and Delete)
    private async Task<IRestApiResult<TResult>> SendFormAsync<TResult>(string requestUri, HttpMethod method, CancellationToken cancellationToken = default)
    {
        var result = new RestApiResult<TResult>();
        var sw = Stopwatch.StartNew();
        try
        {
            using var message = new HttpRequestMessage(method, requestUri);
            using var timeoutCts = new CancellationTokenSource(CancellationReadWriteTimeout);
            using var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            using var response = await _httpClient.SendAsync(message, combinedCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                sw.Stop();
                Logger.Information("[RestApiClient.SendFormAsync] {Method} {Uri} completed in {ElapsedMs}ms with status {StatusCode}", method, requestUri, sw.ElapsedMilliseconds, response.StatusCode);
                result.StatusCode = response.StatusCode;
                result.Error = await response.Content.ReadAsStringAsync(combinedCts.Token);
                return result;
            }

            // IsSuccess is set before the body is read, so a deserialization failure leaves
            // IsSuccess true with an Exception set.
            result.IsSuccess = true;
            result.Result = await response.Content.ReadFromJsonAsync<TResult>(Options.JsonSerializerOptions, combinedCts.Token);
            sw.Stop();

            Logger.Information("[RestApiClient.SendFormAsync] {Method} {Uri} completed in {ElapsedMs}ms with status {StatusCode}", method, requestUri, sw.ElapsedMilliseconds, response.StatusCode);
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendFormAsync] {Method} {Uri} cancelled after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            result.Error = "Operation Canceled";
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendFormAsync] {Method} {Uri} timed out after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            Logger.Error("[RestApiClient.SendFormAsync] Error calling {Method} {Uri}", method, requestUri);
            result.Error = "Operation Canceled";
        }
        catch(Exception ex)
        {
            sw.Stop();
            Logger.Information("[RestApiClient.SendFormAsync] {Method} {Uri} failed after {ElapsedMs}ms", method, requestUri, sw.ElapsedMilliseconds);
            Logger.Error(ex, "[RestApiClient.SendFormAsync] Error calling {Method} {Uri}", method, requestUri);
            result.Exception = ex;
        }

        return result;
    }

    /// <summary>
    /// Get the result of the API response.
    /// </summary>
    private static TResult GetResult<TResult>(string content, HttpResponseMessage response)
        where TResult : class
    {
        // An empty body, such as a 204 reply, gives a null Result while IsSuccess is still true.
        if (string.IsNullOrEmpty(content))
        {
            return null;
        }

        // Any media type containing "json", such as application/json or application/vnd.x+json, is
        // deserialized; otherwise the text is returned only when TResult is string, and null for
        // any other type.
        if (response.Content.Headers.ContentType?.MediaType?.Contains("json",
                StringComparison.OrdinalIgnoreCase) == true)
        {
            return content.Deserialize<TResult>();
        }

        return content as TResult;
    }

    /// <summary>
    /// Create an instance of the HttpClient.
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
        catch(Exception ex)
        {
            Logger?.Error(ex, "[RestApiClient.InitHttpClient] Error creating HttpClient");
            throw;
        }

    }

    private HttpClient CreateHttpClient(
        AsyncRetryPolicy<HttpResponseMessage> retryPolicy,
        SocketsHttpHandler socketHandler)
    {
        var policyHandler = new PolicyHttpMessageHandler(retryPolicy)
        {
            InnerHandler = socketHandler
        };


        // The retry handler sits outside the sockets handler, so each retry opens a fresh attempt
        // through the same pool; HttpClient.Timeout below bounds all attempts together, not each
        // one.
        var httpClient = new HttpClient(policyHandler)
        {
            BaseAddress = Options.BaseEndpointAddress,
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };

        var connectionTimeout = TimeSpan.FromSeconds(30);
        // With 10 retries the total is 30 s * 10 * 1.5 = 450 s; like CreateRetryPolicy, null, zero
        // and negative RetryCount values fall back to the default.
        var totalTimeout = TimeSpan.FromMilliseconds(connectionTimeout.TotalMilliseconds *
                                                     (Options.RetryCount is > 0
                                                         ? Options.RetryCount.Value
                                                         : DefaultHttpRequestRetryCount) * 1.5);
        httpClient.Timeout = totalTimeout;
        return httpClient;
    }

    private HttpClient CreateHttpClient2(
        AsyncRetryPolicy<HttpResponseMessage> retryPolicy,
        SocketsHttpHandler socketHandler)
    {
        var policyHandler = new PolicyHttpMessageHandler(retryPolicy)
        {
            InnerHandler = socketHandler
        };


        return new HttpClient(policyHandler)
        {
            BaseAddress = Options.BaseEndpointAddress,
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            Timeout = ConnectionTimeout
        };
    }

    private static SocketsHttpHandler CreateSocketsHttpHandler()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                AllowRenegotiation = false,
                ApplicationProtocols =
                [
                    System.Net.Security.SslApplicationProtocol.Http2,
                    System.Net.Security.SslApplicationProtocol.Http11,
                ],
                EncryptionPolicy = System.Net.Security.EncryptionPolicy.RequireEncryption,
                CipherSuitesPolicy = null,
            },
            PooledConnectionLifetime = System.TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = System.TimeSpan.FromMinutes(PooledConnectionIdleTimeout),
            MaxConnectionsPerServer = DefaultMaxConnectionsPerServer,
            ConnectTimeout = ConnectionTimeout,
            ResponseDrainTimeout = ConnectionTimeout,
            EnableMultipleHttp2Connections = true,
            CookieContainer = new CookieContainer(),
            UseCookies = true
        };

        // This replaces the SslOptions set just above, so only the static options below take
        // effect; that instance is shared by every handler this class builds.
        handler.SslOptions = SslClientAuthenticationOptions;

        return handler;
    }

    private AsyncRetryPolicy<HttpResponseMessage> CreateRetryPolicy()
    {
        // Null, zero and negative values all fall back to 10 retries.
        var retryCount = Options.RetryCount is > 0 ? Options.RetryCount.Value : DefaultHttpRequestRetryCount;
        // Null, zero and negative intervals all fall back to 500 ms, and the same fixed delay is
        // used before every retry.
        var retryInterval = Options.RetryInterval > TimeSpan.Zero
            ? Options.RetryInterval.Value
            : TimeSpan.FromMilliseconds(DefaultHttpRequestRetryIntervalMs);

        // Retries cover network errors, cancellations including the per-call timeout, 408, 429 and
        // any 5xx status; other 4xx responses are returned at once.
        return Policy
            .Handle<HttpRequestException>()
            .Or<TaskCanceledException>()
            .Or<OperationCanceledException>()
            .OrResult<HttpResponseMessage>(r => !r.IsSuccessStatusCode && (r.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)r.StatusCode >= 500))
            .WaitAndRetryAsync(retryCount, _ => retryInterval,
                (outcome, timespan, retryNumber, context) =>
                {
                    var exception = outcome.Exception;
                    var result = outcome.Result;
                    if (exception != null)
                    {
                        Logger.Warning(
                            "[RestApiClient.CreateRetryPolicy] Retry {RetryNumber} for request due to exception: {Exception}",
                            retryNumber, exception.Message);
                    }
                    else if (result != null)
                    {
                        Logger.Warning(
                            "[RestApiClient.CreateRetryPolicy] Retry {RetryNumber} for request due to status: {StatusCode}",
                            retryNumber, result.StatusCode);
                    }
                });
    }

    private void AddDefaultHeaders(HttpClient httpClient)
    {
        // Clearing first means a supplied HttpClient loses any default headers it already had, so
        // only the encodings and Options.DefaultHeaders remain.
        httpClient.DefaultRequestHeaders.Clear();

        httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("br"));
        httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
        httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));

        // Each value of a multi-valued header is added separately; TryAddWithoutValidation skips
        // header-format checks and does not throw on names the collection refuses.
        foreach (var (key, values) in Options.DefaultHeaders)
        {
            foreach (var value in values)
            {
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
            }
        }
    }

    private void DisposeHttpClient()
    {
        try
        {
            if(_httpClient is not null)
            {
                // Pending requests are cancelled before disposal so that in-flight calls end with
                // a cancellation instead of using a disposed client.
                _httpClient.CancelPendingRequests();
                _httpClient.Dispose();
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch(Exception ex)
        {
            Logger?.Error(ex, "Error disposing HttpClient");
        }
    }

    /// <summary>
    /// Disposal also disposes an HttpClient passed in through options, so the caller must not keep
    /// using it afterwards.
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed)
        {
            DisposeHttpClient();
            _isDisposed = true;
        }
    }

    /// <summary>
    /// Revocation checking is turned off here, and the same instance is assigned to every handler
    /// created by this class.
    /// </summary>
    private static readonly System.Net.Security.SslClientAuthenticationOptions SslClientAuthenticationOptions = InitializeSslClientAuthenticationOptions();

    private static System.Net.Security.SslClientAuthenticationOptions InitializeSslClientAuthenticationOptions()
    {
        return new System.Net.Security.SslClientAuthenticationOptions
        {
            CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            AllowRenegotiation = false,
            ApplicationProtocols =
            [
                System.Net.Security.SslApplicationProtocol.Http2,
                System.Net.Security.SslApplicationProtocol.Http11,
            ],
            EncryptionPolicy = System.Net.Security.EncryptionPolicy.RequireEncryption,
            CipherSuitesPolicy = null,
        };
    }

    /// <summary>
    /// This 120 s value is used as the handler's connect and drain timeouts, and static field order
    /// matters because CreateSocketsHttpHandler reads it.
    /// </summary>
    private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromMilliseconds(MaxReadWriteTimeout);


}
