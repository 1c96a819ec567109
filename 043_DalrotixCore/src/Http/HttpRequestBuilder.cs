using Dalrotix.Common.Extensions.Collections;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Proxy;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Http
{
    public class HttpRequestBuilder : IDisposable
    {
        private readonly IWebRequesterConfig _config;
        private readonly CrawlCredentialScope _credentialScope;
        private readonly ILogger _logger;
        private readonly HttpRequestBuilderOptions _options;
        
        private readonly HttpClient _internalHttpClient;
        private readonly HttpClient _externalHttpClient;
        
        private readonly CookieContainer _cookieContainer;
        private readonly System.Threading.SemaphoreSlim _connectionSemaphore;
        
        private bool _disposed;

        // Public callback for SSL validation
        public Action<X509Certificate2, X509Chain, SslPolicyErrors> SslCertificateValidation;

        /// <summary>The client for the audited site's own URLs; HttpClientPageRequester sends through it directly.</summary>
        internal HttpClient InternalUrlHttpClientClient => _internalHttpClient;

        /// <summary>The client for external URLs.</summary>
        internal HttpClient ExternalUrlHttpClient => _externalHttpClient;

        internal HttpRequestBuilder(IWebRequesterConfig config, CrawlCredentialScope credentialScope = null, HttpRequestBuilderOptions options = null, ILogger logger = null)
        {
            _config = config;
            _credentialScope = credentialScope ?? CrawlCredentialScope.None;
            _logger = (logger ?? Log.Logger).ForContext(GetType());
            // This constructor falls back to the Aggressive options; the handler-injecting
            // constructor falls back to Default.
            _options = options ?? HttpRequestBuilderOptions.Aggressive;

            _cookieContainer = new CookieContainer();
            // The initial and maximum counts are equal, so every release must match an earlier
            // wait or Release throws.
            _connectionSemaphore = new System.Threading.SemaphoreSlim(_options.MaxConcurrentConnections, _options.MaxConcurrentConnections);

            _internalHttpClient = CreateHttpClient(true);
            _externalHttpClient = CreateHttpClient(false);

            _logger.Debug("HttpRequestBuilder initialized with {@Options}", _options);
        }

        /// <summary>
        /// Creates an HttpRequestBuilder using an explicitly provided HttpMessageHandler instead
        /// of building one from the request config.
        ///
        /// The handler's lifetime is left to the caller: both clients are constructed with
        /// disposeHandler: false, so disposing the builder never tears the handler down under them.
        /// </summary>
        internal HttpRequestBuilder(IWebRequesterConfig config, CrawlCredentialScope credentialScope, HttpMessageHandler handler, HttpRequestBuilderOptions options = null)
        {
            _config = config;
            _credentialScope = credentialScope ?? CrawlCredentialScope.None;
            _logger = Log.Logger.ForContext(GetType());
            _options = options ?? HttpRequestBuilderOptions.Default;

            _cookieContainer = new CookieContainer();
            _connectionSemaphore = new System.Threading.SemaphoreSlim(_options.MaxConcurrentConnections, _options.MaxConcurrentConnections);

            // Both clients share the same handler, so internal and external requests share its
            // cookies, proxy and redirect settings. The timeout and default headers are not set
            // here either.
            _internalHttpClient = new HttpClient(handler, disposeHandler: false);
            _externalHttpClient = new HttpClient(handler, disposeHandler: false);
        }
        

        private bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Call the callback if one is registered
            if (SslCertificateValidation != null)
            {
                var cert2 = certificate as X509Certificate2;
                if (cert2 != null)
                {
                    SslCertificateValidation?.Invoke(cert2, chain, sslPolicyErrors);
                }
            }

            // Accept the certificate only when the platform's own validation found no errors
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private HttpClient CreateHttpClient(bool isInternal)
        {
            // Wrap the per-crawl SocketsHttpHandler in a TlsFallbackHandler.
            var client = new HttpClient(new TlsFallbackHandler(() => CreateSocketsHttpHandler(isInternal), _logger));

            ConfigureClientTimeout(client);
            ConfigureDefaultHeaders(client);

            return client;
        }

        private SocketsHttpHandler CreateSocketsHttpHandler(bool isInternal)
        {
            var handler = new SocketsHttpHandler
            {
                // DNS refresh for hyper-aggressive connection pooling
                PooledConnectionLifetime = _options.DnsRefreshInterval,
                MaxConnectionsPerServer = _options.MaxConnectionsPerServer,
                PooledConnectionIdleTimeout = _options.ConnectionIdleTimeout,
                EnableMultipleHttp2Connections = true,
                ConnectTimeout = _options.ConnectTimeout,
                ResponseDrainTimeout = _options.ResponseDrainTimeout,
                KeepAlivePingDelay = _options.KeepAlivePingDelay,
                KeepAlivePingTimeout = _options.KeepAlivePingTimeout,
                PreAuthenticate = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.All
            };

            // Configure proxy, SSL, redirects, and cookies
            ConfigureProxy(handler);
            ConfigureSsl(handler);
            ConfigureRedirects(handler);
            ConfigureCookies(handler, isInternal);

            return handler;
        }



        private void ConfigureProxy(SocketsHttpHandler handler)
        {
            var proxy = ProxyFactory.Create(
                _config.LocalProxyPort,
                _config.ProxyHost,
                _config.ProxyPort,
                _config.ProxyUsername,
                _config.ProxyPassword);

            if (proxy != null)
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
                // Falls back to the process's default credentials only for an upstream proxy that
                // came without its own credentials and when no local proxy port is set.
                if (_config.LocalProxyPort <= 0 && proxy.Credentials == null)
                {
                    handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                }
                if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                    _logger.Debug("Proxy configured for {ProxyHost}:{ProxyPort}", _config.ProxyHost, _config.ProxyPort);
            }
            else
            {
                handler.UseProxy = false;
            }
        }

        private void ConfigureSsl(SocketsHttpHandler handler)
        {
            handler.SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = ServerCertificateValidationCallback,
                // Disable CRL check — saves a network round-trip per new host.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                // Allow both HTTP/2 and HTTP/1.1.
                ApplicationProtocols = new List<SslApplicationProtocol>
                {
                    System.Net.Security.SslApplicationProtocol.Http2,
                    System.Net.Security.SslApplicationProtocol.Http11
                }
            };

            handler.SslOptions.EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        }

        /// <summary>The crawl's effective redirect cap: the config browsing limit
        /// (<c>HttpRequestMaxAutoRedirects</c>), or the builder's internal guard when
        /// that is unconfigured (0).</summary>
        private int MaxRedirects =>
            _config.HttpRequestMaxAutoRedirects > 0
                ? Math.Min(_config.HttpRequestMaxAutoRedirects, _options.MaxRedirects)
                : _options.MaxRedirects;

        /// <summary>
        /// True when crawler browsing redirects are enabled AND this builder has a
        /// credential scope to protect — i.e. its requests carry the login cookie /
        /// Authorization header / custom headers, which must not ride a redirect off
        /// the start host to an unrelated destination. The hop is then driven
        /// per-request in <c>SendFollowingRedirectsAsync</c> so the protection can act.
        /// Disabled follow-redirects are unaffected by credential scope: a disabled
        /// setting wins and the response is returned as-is.
        /// </summary>
        private bool FollowsRedirectsManually =>
            _config.IsHttpRequestAutoRedirectsEnabled && _credentialScope.StartHost != null;

        private void ConfigureRedirects(SocketsHttpHandler handler)
        {
            // Only one of the two redirect mechanisms is active at a time. If both were on, the
            // handler would follow hops before the credential-stripping code ever saw them.
            if (_config.IsHttpRequestAutoRedirectsEnabled && !FollowsRedirectsManually)
            {
                // The handler follows redirect chains itself, up to its cap.
                handler.AllowAutoRedirect = true;
                handler.MaxAutomaticRedirections = MaxRedirects;
            }
            else
            {
                // Auto-redirects disabled, OR enabled but credential-scoped: the
                // per-request path in SendFollowingRedirectsAsync walks the chain
                // instead (see FollowsRedirectsManually).
                handler.AllowAutoRedirect = false;
            }
        }

        /// <summary>
        /// Sends a request like <see cref="SendWithRetryAsync"/>, but — on builders
        /// that follow redirects manually — also walks redirect chains itself,
        /// removing credentials once a hop leaves the builder's credential scope.
        /// On all other builders the response is returned as-is.
        /// </summary>
        internal async Task<HttpResponseMessage> SendFollowingRedirectsAsync(HttpRequestMessage request, bool isInternal = true, System.Threading.CancellationToken cancellationToken = default)
        {
            var response = await SendWithRetryAsync(request, isInternal, cancellationToken).ConfigureAwait(false);

            // Builders that do not follow redirects manually return the handler's result as-is.
            // That is either a response the handler already redirected, or the raw 3xx when
            // redirects are disabled.
            if (!FollowsRedirectsManually)
            {
                return response;
            }

            var currentRequest = request;
            var credentialsRemoved = false;
            var redirects = 0;

            // The cap counts follow-up requests. Each pass sends one more request, so at most
            // MaxRedirects hops are followed after the first response.
            while (redirects < MaxRedirects)
            {
                var location = GetRedirectLocation(currentRequest.RequestUri, response);
                if (location == null)
                {
                    return response;
                }

                // Follow the redirect as a new request carrying the previous request's
                // version, version policy and headers.
                var nextRequest = new HttpRequestMessage(currentRequest.Method, location)
                {
                    Version = currentRequest.Version,
                    VersionPolicy = currentRequest.VersionPolicy
                };
                // Copying all headers also copies Authorization, Cookie and custom headers. They
                // are removed below only when the hop leaves scope.
                foreach (var header in currentRequest.Headers)
                {
                    nextRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                // A method switched to GET gets no body copied. The content is only replayed when
                // the method is kept.
                if (RequiresGet(response.StatusCode, currentRequest.Method))
                {
                    // The status demands a body-less GET.
                    nextRequest.Method = HttpMethod.Get;
                }
                else if (currentRequest.Content != null)
                {
                    // The method and the request body are preserved. The content
                    // is buffered so it can be replayed.
                    var bodyBytes = await currentRequest.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                    nextRequest.Content = new ByteArrayContent(bodyBytes);
                    foreach (var header in currentRequest.Content.Headers)
                    {
                        nextRequest.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                // Once any hop leaves the scope, credentials stay stripped for the rest of the
                // chain, even if a later hop returns to an in-scope host.
                if (credentialsRemoved || !_credentialScope.IsInScope(location))
                {
                    RemoveCredentialHeaders(nextRequest);
                    credentialsRemoved = true;
                }

                // The previous 3xx response is disposed only after its status has been read for
                // RequiresGet and the next request has been built from it.
                response.Dispose();
                currentRequest = nextRequest;

                // Each hop goes through the full retry loop and takes its own semaphore slot for
                // every attempt.
                response = await SendWithRetryAsync(currentRequest, isInternal, cancellationToken).ConfigureAwait(false);
                redirects++;
            }

            // Hop cap hit — the last 3xx response is returned as-is (no exception),
            // matching the handler's own max-automatic-redirections behavior.
            return response;
        }

        /// <summary>
        /// The URL a 3xx response redirects to, resolved against the request URI — or
        /// null when the response carries no usable redirect Location.
        /// </summary>
        private static Uri GetRedirectLocation(Uri requestUri, HttpResponseMessage response)
        {
            var statusCode = response.StatusCode;
            if (statusCode != HttpStatusCode.MultipleChoices
                && statusCode != HttpStatusCode.Moved
                && statusCode != HttpStatusCode.Found
                && statusCode != HttpStatusCode.SeeOther
                && statusCode != HttpStatusCode.TemporaryRedirect
                && statusCode != HttpStatusCode.PermanentRedirect)
            {
                return null;
            }

            var location = response.Headers.Location;
            if (location == null)
            {
                return null;
            }

            if (!location.IsAbsoluteUri)
            {
                location = new Uri(requestUri, location);
            }

            // http/https only — anything else (javascript:, data:, ...) is not
            // crawlable and carries nothing a follow could act on.
            if (!string.Equals(location.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(location.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // An HTTPS page must never be downgraded by the redirect it follows — a
            // silent https→http hop would expose Authorization/cookies in cleartext.
            if (string.Equals(requestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(location.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return location;
        }

        /// <summary>
        /// Which methods a redirect status demands become a body-less GET: POST for
        /// 300/301/302, any method but GET/HEAD for 303. 307/308 preserve the method,
        /// so for them this returns false. A HEAD original is not promoted to GET.
        /// </summary>
        private static bool RequiresGet(HttpStatusCode statusCode, HttpMethod method)
        {
            switch (statusCode)
            {
                case HttpStatusCode.MultipleChoices:
                case HttpStatusCode.Moved:
                case HttpStatusCode.Found:
                    return method == HttpMethod.Post;
                case HttpStatusCode.SeeOther:
                    return method != HttpMethod.Get && method != HttpMethod.Head;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Strips every credential the builder attaches per-request: Authorization,
        /// the static Cookie header, and the configured custom headers.
        /// </summary>
        private void RemoveCredentialHeaders(HttpRequestMessage request)
        {
            request.Headers.Authorization = null;
            // Only the Cookie header is removed. On the internal client with cookies enabled, the
            // handler's own container still adds cookies that match the new host.
            request.Headers.Remove("Cookie");

            if (_config.CustomHeaders.HasItems())
            {
                foreach (var customHeader in _config.CustomHeaders)
                {
                    if (customHeader.Name.IsNotNullOrEmpty())
                    {
                        request.Headers.Remove(customHeader.Name);
                    }
                }
            }
        }

        private void ConfigureCookies(SocketsHttpHandler handler, bool isInternal)
        {
            // External (cross-host) HTTP requests must NEVER receive crawl session cookies, even
            // when the crawl runs external links — a third party receiving our site's session
            // would let its server act as that session.
            if (isInternal && _config.EnableCookies)
            {
                // The internal client shares one CookieContainer across all handlers the factory
                // creates. The external client never gets it.
                handler.CookieContainer = _cookieContainer;
                handler.UseCookies = true;

                _cookieContainer.MaxCookieSize = _options.MaxCookieSize;
                _cookieContainer.PerDomainCapacity = _options.MaxCookiesPerHost;
                _cookieContainer.Capacity = _options.MaxTotalCookies;
            }
            else
            {
                handler.UseCookies = false;
            }
        }

        private void ConfigureClientTimeout(HttpClient httpClient)
        {
            if (_config.HttpRequestTimeoutInSeconds > 0)
            {
                // The configured seconds plus a buffer. For example, 30 s config and a 5 s buffer
                // give a 35 s client timeout.
                var bufferedTimeout = _config.HttpRequestTimeoutInSeconds + _options.TimeoutBufferSeconds;
                httpClient.Timeout = TimeSpan.FromSeconds(bufferedTimeout);
            }
            else
            {
                httpClient.Timeout = _options.DefaultTimeout;
            }
        }

        private void ConfigureDefaultHeaders(HttpClient httpClient)
        {
            httpClient.DefaultRequestHeaders.Connection.Add("keep-alive");
            httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true
            };
            
            if (_config.IsHttpRequestAutomaticDecompressionEnabled)
            {
                // Accept-Encoding is only advertised when enabled. The handler still decompresses
                // all methods, because AutomaticDecompression is set unconditionally.
                httpClient.DefaultRequestHeaders.AcceptEncoding.ParseAdd("gzip, deflate, br");
            }
        }

        // --- Retry logic and exception-aware retrying ---
        public async System.Threading.Tasks.Task<HttpResponseMessage> SendWithRetryAsync(
            HttpRequestMessage request, 
            bool isInternal = true, 
            System.Threading.CancellationToken cancellationToken = default)
        {
            var httpClient = isInternal ? _internalHttpClient : _externalHttpClient;
            
            Exception lastException = null;
            var attempt = 0;
            
            // Runs at most MaxRetryAttempts + 1 times. Attempt 0 sends the caller's message, and
            // later attempts send clones, because a sent HttpRequestMessage cannot be sent again.
            // With MaxRetryAttempts = 2, a request is tried three times.
            while (attempt <= _options.MaxRetryAttempts)
            {
                // Every attempt takes a semaphore slot and gives it back in the finally block,
                // including during the backoff delay inside the catch. So a slot stays held while
                // that attempt's retry delay runs.
                await _connectionSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                
                try
                {
                    // The clone re-reads the original content into a byte array. That only works
                    // if the original content can still be read after the first send.
                    var requestToSend = attempt == 0 ? request : await CloneHttpRequestMessageAsync(request).ConfigureAwait(false);
                    
                    using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // This per-attempt cap runs alongside the HttpClient.Timeout set in
                    // ConfigureClientTimeout. Whichever is shorter cancels the send first.
                    cts.CancelAfter(_options.RequestTimeout);
                    
                    var response = await httpClient.SendAsync(requestToSend, cts.Token).ConfigureAwait(false);
                    
                    // A retryable status on the final attempt is not retried; ShouldRetry returns
                    // false there, so the response is returned to the caller undisposed.
                    if (ShouldRetry(response.StatusCode, attempt))
                    {
                        response.Dispose();
                        
                        if (attempt < _options.MaxRetryAttempts)
                        {
                            await DelayBeforeRetry(attempt, cancellationToken).ConfigureAwait(false);
                            attempt++;
                            continue; // Loop again to retry
                        }
                    }
                    
                    if (attempt > 0)
                    {
                        _logger.Debug("HTTP request succeeded on attempt {Attempt} for {Url}", attempt + 1, request.RequestUri);
                    }
                    
                    return response;
                }
                catch (Exception ex) when (ShouldRetryOnException(ex, attempt))
                {
                    lastException = ex;
                    _logger.Warning(ex, "HTTP request attempt {Attempt}/{MaxAttempts} failed for {Url}. Will retry.", 
                        attempt + 1, _options.MaxRetryAttempts + 1, request.RequestUri);
                    
                    if (attempt < _options.MaxRetryAttempts)
                    {
                        await DelayBeforeRetry(attempt, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    ex.Data["Url"] = request.RequestUri?.ToString();
                    throw;
                }
                finally
                {
                    _connectionSemaphore.Release();
                }
                
                // Only the exception path reaches this increment. The status-retry path increments
                // and continues earlier, so no attempt is counted twice.
                attempt++;
            }
            
            // All retry attempts exhausted
            if (lastException != null)
            {
                lastException.Data["Url"] = request.RequestUri?.ToString();
                lastException.Data["MaxAttempts"] = _options.MaxRetryAttempts + 1;
            }
            // If every attempt ended with an exception, the last one is rethrown with its Data
            // enriched. The generic exception is a fallback for the case where no exception was
            // recorded.
            throw lastException ?? new HttpRequestException($"All {_options.MaxRetryAttempts + 1} retry attempts exhausted");
        }
        
        private bool ShouldRetry(HttpStatusCode statusCode, int attempt)
        {
            // No retries are allowed once the attempt budget is used up. This makes the caller
            // return the response or rethrow the exception.
            if (attempt >= _options.MaxRetryAttempts)
                return false;
                
            return statusCode switch
            {
                HttpStatusCode.RequestTimeout => true,
                HttpStatusCode.InternalServerError => true,
                HttpStatusCode.BadGateway => true,
                HttpStatusCode.ServiceUnavailable => true,
                HttpStatusCode.GatewayTimeout => true,
                HttpStatusCode.TooManyRequests => true,
                HttpStatusCode.InsufficientStorage => true,
                HttpStatusCode.NetworkAuthenticationRequired => true,
                _ when statusCode >= (HttpStatusCode)520 && statusCode <= (HttpStatusCode)599 => true,
                _ => false
            };
        }
        
        private bool ShouldRetryOnException(Exception ex, int attempt)
        {
            if (attempt >= _options.MaxRetryAttempts)
                return false;
                
            return ex switch
            {
                TaskCanceledException tce when tce.InnerException is TimeoutException => true,
                TimeoutException => true,
                SocketException se when IsTransientSocketError(se) => true,
                HttpRequestException hre when IsTransientHttpError(hre) => true,
                InvalidOperationException ice when ice.Message.Contains("The connection was closed") => true,
                _ => false
            };
        }
        
        private static bool IsTransientSocketError(SocketException se)
        {
            return se.SocketErrorCode is SocketError.TimedOut
                or SocketError.ConnectionRefused
                or SocketError.ConnectionReset
                or SocketError.ConnectionAborted
                or SocketError.HostUnreachable
                or SocketError.NetworkUnreachable
                or SocketError.TryAgain;
        }
        
        private static bool IsTransientHttpError(HttpRequestException hre)
        {
            // Substring matching on the lowercased message. Any HttpRequestException whose text
            // mentions connection, ssl, certificate and so on is treated as transient.
            var message = hre.Message.ToLowerInvariant();
            return message.Contains("timeout") || 
                   message.Contains("connection") || 
                   message.Contains("network") || 
                   message.Contains("dns") ||
                   message.Contains("ssl") ||
                   message.Contains("certificate");
        }
        
        private async System.Threading.Tasks.Task DelayBeforeRetry(int attempt, System.Threading.CancellationToken cancellationToken)
        {
            var baseDelayMs = _options.BaseRetryDelay.TotalMilliseconds;
            var maxDelayMs = _options.MaxRetryDelay.TotalMilliseconds;
            // Jitter is up to 10% of the base delay. With a base of 0–9 ms the upper bound is 0,
            // and Next returns 0.
            var jitter = System.Random.Shared.Next(0, (int)(baseDelayMs * 0.1));
            // The delay is base × multiplier^attempt + jitter, capped at MaxRetryDelay. For
            // example, base 500 ms, multiplier 2, attempt 2 gives 2000 ms plus up to 50 ms.
            var delay = TimeSpan.FromMilliseconds(
                Math.Min(baseDelayMs * Math.Pow(_options.RetryBackoffMultiplier, attempt) + jitter, maxDelayMs));
            
            // attempt + 2 is the 1-based number of the attempt about to run. After attempt index 0
            // fails, the next one is attempt 2.
            _logger.Debug("Waiting {DelayMs}ms before retry attempt {NextAttempt}", (int)delay.TotalMilliseconds, attempt + 2);
            await System.Threading.Tasks.Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
        
        private static async System.Threading.Tasks.Task<HttpRequestMessage> CloneHttpRequestMessageAsync(HttpRequestMessage originalRequest)
        {
            var clonedRequest = new HttpRequestMessage(originalRequest.Method, originalRequest.RequestUri)
            {
                Version = originalRequest.Version
            };
            
            foreach (var header in originalRequest.Headers)
            {
                clonedRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            
            if (originalRequest.Content != null)
            {
                var contentBytes = await originalRequest.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                clonedRequest.Content = new ByteArrayContent(contentBytes);
                
                foreach (var header in originalRequest.Content.Headers)
                {
                    clonedRequest.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            
            foreach (var option in originalRequest.Options)
            {
                clonedRequest.Options.Set<object>(new HttpRequestOptionsKey<object>(option.Key), option.Value);
            }

            return clonedRequest;
        }

        // --- Webhook request construction ---
        internal static HttpRequestMessage BuildWebhookRequestObject(Uri uri, string secretKey)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", "Dalrotix-Server/Webhooks");
            request.Headers.TryAddWithoutValidation("X-Dalrotix-Event", "push");
            request.Headers.TryAddWithoutValidation("X-Dalrotix-Key", secretKey);
            // The body is empty but typed as JSON UTF-8. The key travels only in the
            // X-Dalrotix-Key header.
            request.Content = new StringContent("", Encoding.UTF8, "application/json");

            return request;
        }

        // --- Request building methods ---
        internal HttpRequestMessage BuildRequestObject(Uri uri, SubscriptionLicense license = null, CookieCollection cookies = null, string acceptLanguage = null, bool keepAlive = false, bool isInternal = false)
        {
            if (isInternal)
            {
                return BuildInternalRequestObject(uri, license, cookies, acceptLanguage, keepAlive, isInternal);
            }
            return BuildExternalRequestObject(uri, license, cookies, acceptLanguage, keepAlive, isInternal);
        }

        internal HttpRequestMessage BuildInternalRequestObject(Uri uri, SubscriptionLicense license = null, CookieCollection cookies = null, string acceptLanguage = null, bool keepAlive = false, bool isInternal = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", _config.UserAgentString);
            
            // More realistic browser headers for hyper-aggressive crawling
            request.Headers.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml;q=0.9,image/avif,image/webp,image/apng,*/*;q=0.8,application/signed-exchange;v=b3;q=0.9");
            request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
            
            // Add more browser-like headers for better compatibility
            if (_options.IncludeModernBrowserHeaders)
            {
                request.Headers.TryAddWithoutValidation("Sec-Fetch-Dest", "document");
                request.Headers.TryAddWithoutValidation("Sec-Fetch-Mode", "navigate");
                request.Headers.TryAddWithoutValidation("Sec-Fetch-Site", "none");
                request.Headers.TryAddWithoutValidation("Sec-Fetch-User", "?1");
                request.Headers.TryAddWithoutValidation("Upgrade-Insecure-Requests", "1");
                request.Headers.TryAddWithoutValidation("DNT", "1");
            }
            
            // Fix Accept-Language: Always include English fallback
            string effectiveAcceptLanguage = acceptLanguage.IsNotNullOrEmpty()
                ? acceptLanguage
                : (_config.AcceptLanguage.IsNullOrEmpty() ? "en-US" : _config.AcceptLanguage);
            // Only add a fallback if it doesn't already contain 'en'
            // Ensures both "en-US,en;q=0.9,nl;q=0.9" and "fr-FR,en;q=0.9" only get the header once.
            bool alreadyContainsEnglish = effectiveAcceptLanguage.Equals("en", StringComparison.OrdinalIgnoreCase) ||
                                          effectiveAcceptLanguage.EndsWith(",en", StringComparison.OrdinalIgnoreCase) ||
                                          effectiveAcceptLanguage.Contains(",en;", StringComparison.OrdinalIgnoreCase);
            request.Headers.TryAddWithoutValidation("Accept-Language",
                alreadyContainsEnglish
                    ? effectiveAcceptLanguage
                    : $"{effectiveAcceptLanguage},en;q=0.9");

            // URIs outside the credential scope get none of the crawl session wiring:
            // cookies, Authorization, and custom headers.
            if (_credentialScope.IsInScope(uri))
            {
                HandleCookies(request, uri, cookies, isInternal);
                HandleAuthentication(request, uri);
                HandleCustomHeaders(request, uri);
            }

            return request;
        }

        internal HttpRequestMessage BuildExternalRequestObject(Uri uri, SubscriptionLicense license = null, CookieCollection cookies = null, string acceptLanguage = null, bool keepAlive = false, bool isInternal = false)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.TryAddWithoutValidation("User-Agent", _config.UserAgentString);
            
            // More realistic browser headers for external requests too
            request.Headers.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
            request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
            
            // Fix Accept-Language: Always include English fallback
            string effectiveAcceptLanguage = acceptLanguage.IsNotNullOrEmpty()
                ? acceptLanguage
                : (_config.AcceptLanguage.IsNullOrEmpty() ? "en-US" : _config.AcceptLanguage);
            // Only add a fallback if it doesn't already contain 'en'
            // Ensures both "en-US,en;q=0.9,nl;q=0.9" and "fr-FR,en;q=0.9" only get the header once.
            bool alreadyContainsEnglish = effectiveAcceptLanguage.Equals("en", StringComparison.OrdinalIgnoreCase) ||
                                          effectiveAcceptLanguage.EndsWith(",en", StringComparison.OrdinalIgnoreCase) ||
                                          effectiveAcceptLanguage.Contains(",en;", StringComparison.OrdinalIgnoreCase);
            request.Headers.TryAddWithoutValidation("Accept-Language",
                alreadyContainsEnglish
                    ? effectiveAcceptLanguage
                    : $"{effectiveAcceptLanguage},en;q=0.9");

            // External requests intentionally carry NO crawl session wiring: a third
            // party receiving our session cookies or Authorization would let its server
            // act as that session.
            return request;
        }

        /// <summary>
        /// Attaches the given cookies to an internal crawl request as a single Cookie
        /// header of name/value pairs.
        /// </summary>
        private void HandleCookies(HttpRequestMessage request, Uri uri, CookieCollection cookies, bool isInternal)
        {
            // Cookies are only attached when the request is marked internal, even for an in-scope
            // URI.
            if (isInternal && cookies != null && cookies.Count > 0)
            {
                var stringBuilder = new StringBuilder();
                for (var index = 0; index < cookies.Count; index++)
                {
                    try
                    {
                        var cookie = cookies[index];
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Append("; ");
                        }
                        // Name=value pairs are joined with "; ". Attributes such as domain and
                        // path are not sent.
                        stringBuilder.Append($"{cookie.Name}={cookie.Value}");
                    }
                    catch (CookieException ex)
                    {
                        _logger.Warning("Failed to process cookie for {Url}: {ExceptionType}", uri, ex.GetType().Name);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "Failed to process cookie for {Url}", uri);
                    }
                }

                if (stringBuilder.Length > 0)
                {
                    request.Headers.TryAddWithoutValidation("Cookie", stringBuilder.ToString());
                }
            }
        }

        private void HandleAuthentication(HttpRequestMessage request, Uri uri)
        {
            if (_config.IsHttpAuthenticationEnabled && 
                !string.IsNullOrEmpty(_config.HttpUsername) && 
                !string.IsNullOrEmpty(_config.HttpPassword))
            {
                // NTLM needs a challenge-response handshake; it cannot ride a header.
                if (_config.HttpAuthType == HttpAuthType.Ntlm)
                {
                    _logger.Warning("NTLM authentication requires HttpClientHandler configuration during client creation for {Url}", uri);
                    return;
                }

                // Basic Auth
                var authBytes = System.Text.Encoding.ASCII.GetBytes($"{_config.HttpUsername}:{_config.HttpPassword}");
                var authString = System.Convert.ToBase64String(authBytes);
                request.Headers.TryAddWithoutValidation("Authorization", $"Basic {authString}");
            }
        }



        private void HandleCustomHeaders(HttpRequestMessage request, Uri uri)
        {
            if (_config.CustomHeaders.HasItems())
            {
                var headerCount = 0;
                foreach (var customHeader in _config.CustomHeaders)
                {
                    // A custom header named "cookie" is skipped, so it cannot override or
                    // duplicate the Cookie header built from the cookie collection. Empty values
                    // are skipped as well.
                    if (customHeader.Name.IsNotNullOrEmpty() &&
                        !string.Equals(customHeader.Name, "cookie", StringComparison.OrdinalIgnoreCase) &&
                        customHeader.Value.IsNotNullOrEmpty())
                    {
                        try
                        {
                            request.Headers.TryAddWithoutValidation(customHeader.Name, customHeader.Value);
                            
                            headerCount++;
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning(ex, "Failed to add custom header {HeaderName} for {Url}", customHeader.Name, uri);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispose pattern per .NET design guidelines.
        /// Override in derived classes to release additional resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call with disposing true releases anything. A later call, or a call
            // with disposing false, does nothing.
            if (!_disposed && disposing)
            {
                _internalHttpClient?.Dispose();
                _externalHttpClient?.Dispose();
                _connectionSemaphore?.Dispose();
                _disposed = true;
                _logger.Information("HttpRequestBuilder disposed");
            }
        }
    }
}
