/*
 * Builds HTTP requests through HttpRequestBuilder, sends them with redirects followed, and turns
 * each reply into an HttpRequestHttpWebResponseWrapper holding status, merged headers, raw bytes
 * and decoded text. Each public method creates a builder, lets ExecuteRequestAsync build the
 * request and optionally adjust it through a callback, then hands it to ExecuteHttpRequestAsync.
 * That method catches send and read failures and stores them on the wrapper it returns, and it
 * passes the wrapper to CookieJar before returning. The body is decoded with a charset taken from
 * the Content-Type header, or else from a meta tag in the body, falling back to UTF-8. The
 * synchronous methods block on their async counterparts.
 */
using Dalrotix.Common.Extensions.Collections;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Security.Certificates;
using Dalrotix.Analysers;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Cookie = System.Net.Cookie;
using HttpResponse = Rebex.Net.HttpResponse;

namespace Dalrotix.Core.Http
{
    /// <summary>
    /// Stateless entry point for outgoing requests; every method works only on its arguments and
    /// the builder it creates or is given, so calls share nothing but the CookieJar update.
    /// </summary>
    internal static class HttpRequester
    {
        /// <summary>
        /// Sends a plain request built from config with no license, cookies or callback, for
        /// callers that only need the status and headers.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> GetHttpStatusAsync(Uri uri, IWebRequesterConfig config)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // The builder is disposed when this method returns, which is after the awaited send
            // and read have finished.
            using var webRequestBuilder = new HttpRequestBuilder(config);
            return await ExecuteRequestAsync(webRequestBuilder, uri, config).ConfigureAwait(false);
        }

        /// <summary>
        /// Same request as GetHttpStatusAsync, but also records the server certificate seen while
        /// validating TLS.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> GetSslInformationAsync(Uri uri, IWebRequesterConfig config)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            using var webRequestBuilder = new HttpRequestBuilder(config);
            
            X509Certificate2 certificate = null;
            var domain = uri.Host;
            // The handler keeps the last certificate passed during validation; if validation never
            // runs, for example on a plain http URI, certificate stays null when it is cast.
            webRequestBuilder.SslCertificateValidation += (cert, chain, sslPolicyErrors) =>
            {
                certificate = cert;
            };

            var response = await ExecuteRequestAsync(webRequestBuilder, uri, config).ConfigureAwait(false);
            response.Certificate = (Certificate)certificate;
            return response;
        }

        /// <summary>
        /// Adds an Accept header that prefers text/xml (q=0.9) over application/xml (q=0.8) to the
        /// request the builder produces.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> GetXmlStringAsync(
            Uri uri,
            IWebRequesterConfig config,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            CookieCollection cookies = null,
            bool verifyCertificate = false)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            using var webRequestBuilder = new HttpRequestBuilder(config);
            return await ExecuteRequestAsync(webRequestBuilder, uri, config, license, cookies, customizeRequest: request =>
            {
                request.Headers.Add("Accept", "text/xml;q=0.9,application/xml;q=0.8");
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// General GET; unlike the other methods it passes a credential scope and builder options,
        /// so the request may carry credentials for the target host.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> GetStringAsync(
            Uri uri,
            IWebRequesterConfig config,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            CookieCollection cookies = null,
            bool verifyCertificate = false,
            bool isInternal = false,
            CrawlCredentialScope credentialScope = null,
            HttpRequestBuilderOptions options = null)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // A null options argument falls back to the shared default options.
            options ??= HttpRequestBuilderOptions.Default;

            // When no scope is given, one is derived from the request URI's host.
            using var webRequestBuilder = new HttpRequestBuilder(
                config,
                credentialScope ?? CrawlCredentialScope.ForHost(uri),
                options);
            
            return await ExecuteRequestAsync(webRequestBuilder, uri, config, license, cookies, isInternal).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a form-encoded POST with optional extra headers and license fields appended to the
        /// body.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> PostAsync(
            Uri uri,
            IWebRequesterConfig config,
            string data,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            IDictionary<string, string> headers = null)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            using var webRequestBuilder = new HttpRequestBuilder(config);
            return await ExecuteRequestAsync(webRequestBuilder, uri, config, license, customizeRequest: request =>
            {
                request.Method = HttpMethod.Post;

                if (headers.HasItems())
                {
                    foreach (var header in headers)
                    {
                        // A header that HttpRequestHeaders rejects, such as a content header like
                        // Content-Type, throws on Add; the failure is swallowed and only that
                        // header is skipped.
                        try
                        {
                            request.Headers.Add(header.Key, header.Value);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Null data becomes an empty string so the license fields can be appended.
                var content = string.IsNullOrEmpty(data) ? string.Empty : data;
                if (license != null)
                {
                    // Example: data "a=1" with a license gives
                    // "a=1&SubscriptionLicenseId=...&UserId=...&MachineId=..."; with empty data
                    // the body starts with "&".
                    content += $"&SubscriptionLicenseId={license.Id}&UserId={license.AssignedUserId}&MachineId={license.MachineId}";
                }

                // Both branches attach form-encoded content, so the POST always has a body,
                // possibly empty.
                if (content.IsNotNullOrEmpty())
                {
                    request.Content = new StringContent(content, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                }
                else
                {
                    request.Content = new StringContent("", System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses no crawl credentials and marks the request as internal, which the builder receives
        /// both when building and when sending.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> GetGoogleStringAsync(
            Uri uri,
            IWebRequesterConfig config)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            var options = HttpRequestBuilderOptions.Default;
            using var webRequestBuilder = new HttpRequestBuilder(config, CrawlCredentialScope.None, options);
            return await ExecuteRequestAsync(webRequestBuilder, uri, config, isInternal: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the request through the builder's static webhook factory instead of
        /// BuildRequestObject, so no license, cookies or internal flag are applied.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> PostWebhookAsync(
            Uri uri,
            IWebRequesterConfig config,
            string data,
            string secretKey)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            using var webRequestBuilder = new HttpRequestBuilder(config);
            
            // The secret key is handed to the builder's factory; how it is used there is not
            // visible here.
            var request = HttpRequestBuilder.BuildWebhookRequestObject(uri, secretKey);
            
            // Empty or null data sends the webhook with no content at all.
            if (data.IsNotNullOrEmpty())
            {
                request.Content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
            }

            return await ExecuteHttpRequestAsync(webRequestBuilder, request, false).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as PostAsync except the body is JSON and is sent unchanged: license fields are not
        /// appended and empty data leaves the request without content.
        /// </summary>
        public static async Task<HttpRequestHttpWebResponseWrapper> PostJsonAsync(
            Uri uri,
            IWebRequesterConfig config,
            string data,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            IDictionary<string, string> headers = null)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            using var webRequestBuilder = new HttpRequestBuilder(config);
            return await ExecuteRequestAsync(webRequestBuilder, uri, config, license, customizeRequest: request =>
            {
                request.Method = HttpMethod.Post;

                if (headers.HasItems())
                {
                    foreach (var header in headers)
                    {
                        try
                        {
                            request.Headers.Add(header.Key, header.Value);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                if (data.IsNotNullOrEmpty())
                {
                    request.Content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Blocks the caller until the async version completes; GetAwaiter().GetResult() rethrows
        /// the original exception, such as ArgumentNullException, rather than an
        /// AggregateException.
        /// </summary>
        public static HttpRequestHttpWebResponseWrapper GetHttpStatus(Uri uri, IWebRequesterConfig config)
        {
            return GetHttpStatusAsync(uri, config).GetAwaiter().GetResult();
        }

        public static HttpRequestHttpWebResponseWrapper GetSslInformation(Uri uri, IWebRequesterConfig config)
        {
            return GetSslInformationAsync(uri, config).GetAwaiter().GetResult();
        }

        public static HttpRequestHttpWebResponseWrapper GetXmlString(
            Uri uri,
            IWebRequesterConfig config,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            CookieCollection cookies = null,
            bool verifyCertificate = false)
        {
            return GetXmlStringAsync(uri, config, license, cookies, verifyCertificate).GetAwaiter().GetResult();
        }

        public static HttpRequestHttpWebResponseWrapper GetString(
            Uri uri,
            IWebRequesterConfig config,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            CookieCollection cookies = null,
            bool verifyCertificate = false,
            bool isInternal = false,
            CrawlCredentialScope credentialScope = null,
            HttpRequestBuilderOptions options = null)
        {
            return GetStringAsync(uri, config, license, cookies, verifyCertificate, isInternal, credentialScope, options)
                .GetAwaiter().GetResult();
        }

        public static HttpRequestHttpWebResponseWrapper Post(
            Uri uri,
            IWebRequesterConfig config,
            string data,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            IDictionary<string, string> headers = null)
        {
            return PostAsync(uri, config, data, license, headers).GetAwaiter().GetResult();
        }

        public static HttpRequestHttpWebResponseWrapper GetGoogleString(Uri uri, IWebRequesterConfig config)
        {
            return GetGoogleStringAsync(uri, config).GetAwaiter().GetResult();
        }

        public static HttpRequestHttpWebResponseWrapper PostWebhook(
            Uri uri,
            IWebRequesterConfig config,
            string data,
            string secretKey)
        {
            return PostWebhookAsync(uri, config, data, secretKey).GetAwaiter().GetResult();
        }

        public static HttpRequestHttpWebResponseWrapper PostJson(
            Uri uri,
            IWebRequesterConfig config,
            string data,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            IDictionary<string, string> headers = null)
        {
            return PostJsonAsync(uri, config, data, license, headers).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Runs a GET on a builder owned by the caller; unlike the public methods it does not
        /// dispose the builder, so the caller must.
        /// </summary>
        internal static Task<HttpRequestHttpWebResponseWrapper> GetWithBuilderAsync(
            HttpRequestBuilder webRequestBuilder,
            Uri uri,
            IWebRequesterConfig config,
            bool isInternal)
        {
            return ExecuteRequestAsync(webRequestBuilder, uri, config, isInternal: isInternal);
        }

        /// <summary>
        /// Common path for builder-made requests: build, let the callback change method, headers or
        /// content, then send.
        /// </summary>
        private static async Task<HttpRequestHttpWebResponseWrapper> ExecuteRequestAsync(
            HttpRequestBuilder webRequestBuilder,
            Uri uri,
            IWebRequesterConfig config,
            Dalrotix.License.Abstractions.Subscription.SubscriptionLicense license = null,
            CookieCollection cookies = null,
            bool isInternal = false,
            Action<HttpRequestMessage> customizeRequest = null)
        {
            var request = webRequestBuilder.BuildRequestObject(uri, license, cookies, isInternal: isInternal);
            // The callback runs after the builder sets its defaults, so its method and content
            // replace the builder's.
            customizeRequest?.Invoke(request);

            return await ExecuteHttpRequestAsync(webRequestBuilder, request, isInternal).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Never throws for send or read failures: the returned wrapper is always non-null and
        /// carries any error in Exception.
        /// </summary>
        private static async Task<HttpRequestHttpWebResponseWrapper> ExecuteHttpRequestAsync(
            HttpRequestBuilder webRequestBuilder,
            HttpRequestMessage request,
            bool isInternal)
        {
            HttpRequestHttpWebResponseWrapper response = null;
            HttpResponseMessage httpResponse = null;
            Exception exception = null;

            try
            {
                // Redirects are followed inside the builder; the response returned is the final
                // one.
                httpResponse = await webRequestBuilder.SendFollowingRedirectsAsync(request, isInternal).ConfigureAwait(false);
            }
            catch ( HttpRequestException ex )
            {
                exception = ex;
            }
            catch (TaskCanceledException tcEx) when (tcEx.InnerException is TimeoutException)
            {
                exception = new TimeoutException("Request timed out", tcEx);
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                // Awaiting inside finally lets the body be read whether or not an exception was
                // recorded.
                if (httpResponse != null)
                {
                    try
                    {
                        response = await CreateResponseWrapperAsync(httpResponse).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading the body replaces any earlier exception and
                        // leaves an empty wrapper with no status.
                        exception = ex;
                        response = new HttpRequestHttpWebResponseWrapper();
                    }
                    finally
                    {
                        // The response message is disposed once its content has been copied into
                        // the wrapper, so the wrapper holds no network resources.
                        httpResponse.Dispose();
                    }
                }
                else
                {
                    response = new HttpRequestHttpWebResponseWrapper();
                }

                if (exception is HttpRequestException httpEx)
                {
                    // HttpRequestException is also exposed as a WebException for callers that test
                    // that property.
                    response.WebException = new WebException(httpEx.Message, httpEx);
                }

                response.Exception = exception;
                // Cookies from the wrapper are stored in the shared jar even when the request
                // failed.
                CookieJar.AddCookies(response);
            }

            return response;
        }

        /// <summary>
        /// Copies status, headers and the full body into a wrapper; the whole body is buffered in
        /// memory.
        /// </summary>
        private static async Task<HttpRequestHttpWebResponseWrapper> CreateResponseWrapperAsync(HttpResponseMessage response)
        {
            var wrapper = new HttpRequestHttpWebResponseWrapper();

            wrapper.StatusCode = response.StatusCode;
            wrapper.StatusDescription = response.ReasonPhrase;
            // Uses the URI of the request that produced this response, falling back to the
            // Location header when no request message is attached.
            wrapper.ResponseUri = response.RequestMessage?.RequestUri ?? response.Headers.Location;
            
            var headers = new NameValueCollection();
            // Multi-valued headers are joined with ", "; content headers such as Content-Type are
            // added after the response headers so the charset lookup can find them.
            foreach (var header in response.Headers)
            {
                headers.Add(header.Key, string.Join(", ", header.Value));
            }
            
            if (response.Content?.Headers != null)
            {
                foreach (var header in response.Content.Headers)
                {
                    headers.Add(header.Key, string.Join(", ", header.Value));
                }
            }
            
            wrapper.Headers = headers;

            if (response.Headers.Location != null)
            {
                wrapper.Location = wrapper.GetLocation(response.Headers.Location);
            }

            if (response.Content != null)
            {
                using var memoryStream = new MemoryStream();
                await response.Content.CopyToAsync(memoryStream).ConfigureAwait(false);
                
                wrapper.Bytes = memoryStream.ToArray();
                
                // The header charset wins; the body is scanned only when the header has none.
                var charset = GetCharsetFromHeaders(headers) ?? GetCharsetFromBody(wrapper.Bytes);
                var encoding = GetEncoding(charset);
                wrapper.Content = encoding.GetString(wrapper.Bytes);
                
                wrapper.ContentType = response.Content.Headers.ContentType?.ToString();
                // Uses the declared Content-Length, or the number of bytes read when none was
                // sent.
                wrapper.ContentLength = response.Content.Headers.ContentLength ?? wrapper.Bytes.Length;
            }

            return wrapper;
        }

        /// <summary>
        /// Returns everything after the first "charset=" in Content-Type, to the end of the string;
        /// for "text/html; charset=utf-8" the index points at "charset=", and skipping its 8
        /// characters leaves "utf-8". The NameValueCollection built above matches keys
        /// case-insensitively, so "Content-Type" is found.
        /// </summary>
        internal static string GetCharsetFromHeaders(this NameValueCollection headers)
        {
            string charset = null;
            var contentType = headers["content-type"];
            if (contentType != null)
            {
                int index = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (index != -1)
                    charset = contentType.Substring(index + 8, contentType.Length - (index + 8));
            }
            return charset;
        }

        /// <summary>
        /// Decodes the bytes as ASCII only to search the markup; non-ASCII bytes become '?' and do
        /// not affect the ASCII text of a meta tag.
        /// </summary>
        private static string GetCharsetFromBody(byte[] rawdata)
        {
            using var memoryStream = new MemoryStream(rawdata);
            memoryStream.Seek(0, SeekOrigin.Begin);
            using var streamReader = new StreamReader(memoryStream, System.Text.Encoding.ASCII);
            return GetCharsetFromBody(streamReader.ReadToEnd());
        }

        /// <summary>
        /// Group 2 is the charset value: for &lt;meta charset="windows-1251"&gt; it is
        /// windows-1251, and for &lt;meta http-equiv="Content-Type" content="text/html;
        /// charset=utf-8"&gt; it is utf-8. The lookahead skips a meta tag whose first attribute is
        /// name= or value=; an empty or blank value gives null.
        /// </summary>
        private static string GetCharsetFromBody(string html)
        {
            string charset = null;
            if (html.IsNotNullOrEmpty())
            {
                var match = Regex.Match(html, "<meta(?!\\s*(?:name|value)\\s*=)(?:[^>]*?content\\s*=[\\s\"']*)?([^>]*?)[\\s\"';]*charset\\s*=[\\s\"']*([^\\s\"'/>]*)",
                    RegexOptions.IgnoreCase);
                if (match.Success)
                    charset = match.Groups[2].Value.IsNullOrWhiteSpace() ? null : match.Groups[2].Value;
            }
            return charset;
        }

        /// <summary>
        /// Returns UTF-8 unless a usable charset is named; any name containing "1251" is normalised
        /// to windows-1251.
        /// </summary>
        private static System.Text.Encoding GetEncoding(string charset)
        {
            var encoding = System.Text.Encoding.UTF8;
            if (charset != null)
            {
                try
                {
                    if (charset.IndexOf("1251", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        charset = "windows-1251";
                    }
                    else if (charset.IndexOf("utf8", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        return System.Text.Encoding.UTF8;
                    }
                    // An unknown name, or a code page the runtime cannot supply, throws here; the
                    // catch leaves the UTF-8 default in place.
                    encoding = System.Text.Encoding.GetEncoding(charset);
                }
                catch
                {
                }
            }
            return encoding;
        }
    }

    /// <summary>
    /// Response model shared by the HttpClient path, which fills it property by property, and by
    /// constructors that copy from a Rebex response or from raw values.
    /// </summary>
    public class HttpRequestHttpWebResponseWrapper : BaseHttpWebResponseWrapper
    {
        /// <summary>
        /// Set only by GetSslInformationAsync.
        /// </summary>
        public Certificate Certificate { get; set; }
        public WebException WebException { get; set; }
        /// <summary>
        /// Any failure from sending or reading; null when the request completed.
        /// </summary>
        public Exception Exception { get; set; }
        /// <summary>
        /// Body text decoded with the charset chosen in CreateResponseWrapperAsync.
        /// </summary>
        public string Content { get; set; }
        public byte[] Bytes { get; set; }

        /// <summary>
        /// A null response returns before any assignment, so every property keeps its default,
        /// including Headers, which the parameterless constructor would set to an empty collection.
        /// </summary>
        public HttpRequestHttpWebResponseWrapper(HttpResponse response)
        {
            if (response == null)
                return;

            this.StatusCode = (HttpStatusCode)response.StatusCode;
            this.StatusDescription = response.StatusDescription;
            this.ContentType = response.ContentType;
            this.ContentLength = response.ContentLength;
            this.Headers = response.Headers;
            this.CharacterSet = response.CharacterSet;
            this.ContentEncoding = response.ContentEncoding;
            this.LastModified = GetLastModified(response);
            this.Method = response.Method;
            this.ProtocolVersion = response.ProtocolVersion;
            this.ResponseUri = response.ResponseUri;
            this.Server = response.Server;
            this.StatusDescription = response.StatusDescription;
            this.ETag = GetResponseHeader("Etag");
            this.Expires = GetResponseHeader("Expires");
            this.CacheControl = GetResponseHeader("Cache-Control");
            this.Vary = GetResponseHeader("Vary");
            // True only when Vary mentions Accept-Encoding; with no Vary header the lifted
            // comparison null > -1 is false.
            this.AcceptEncoding = this.Vary?.IndexOf("Accept-Encoding", StringComparison.OrdinalIgnoreCase) > -1;
            this.Connection = GetResponseHeader("Connection");
            // Keep-alive is assumed when Connection equals Keep-Alive, ignoring case, or when a
            // non-empty Keep-Alive header is present.
            this.KeepAlive = string.Compare(this.Connection, "Keep-Alive", StringComparison.OrdinalIgnoreCase) == 0;
            if (!this.KeepAlive)
                this.KeepAlive = GetResponseHeader("Keep-Alive").IsNotNullOrEmpty();
            this.ContentLanguage = GetResponseHeader("Content-Language");
            this.Location = GetLocation(GetResponseHeader("Location"), this.CharacterSet);
            // Runs after ContentEncoding is set above, because GetCompression checks it before
            // looking at the headers.
            this.GetCompression();
            var strCookieHeader = GetResponseHeader("Set-Cookie");
            this.Cookies = GetCookies(strCookieHeader);
            this.CheckForSecurityHeaders();
        }

        /// <summary>
        /// Only the length of content is kept; Bytes and Content stay unset, and Content-Encoding
        /// is read from the given headers.
        /// </summary>
        public HttpRequestHttpWebResponseWrapper(HttpStatusCode statusCode, string contentType, byte[] content, NameValueCollection headers)
        {
            this.StatusCode = statusCode;
            this.Headers = headers;
            this.ContentType = contentType;
            this.ContentLength = content != null ? content.Length : 0;
            this.GetCompression();
        }

        public HttpRequestHttpWebResponseWrapper()
        {
            Headers = new NameValueCollection();
        }

        /// <summary>
        /// Returns DateTime.MinValue for a missing header; a value that fails to parse also yields
        /// MinValue, because TryParse outputs default(DateTime).
        /// </summary>
        private static DateTime GetLastModified(HttpResponse response)
        {
            try
            {
                var strLastModified = response.Headers["Last-Modified"];
                if (strLastModified.IsNullOrEmpty())
                    return DateTime.MinValue;
                DateTime.TryParse(strLastModified, CultureInfo.InvariantCulture, out var lastModified);
                return lastModified;
            }
            catch (ProtocolViolationException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Looks for the encoding in ContentEncoding, then the Content-Encoding header, then
        /// X-Content-Encoding-Over-Network, stopping at the first non-empty one.
        /// </summary>
        private void GetCompression()
        {
            var responseEncoding = ContentEncoding ?? GetResponseHeader("Content-Encoding");
            if (string.IsNullOrEmpty(responseEncoding))
                responseEncoding = this.GetResponseHeader("X-Content-Encoding-Over-Network");
            if (string.IsNullOrEmpty(responseEncoding))
                return;
            // Both flags are checked on their own, so "gzip, deflate" sets GZip and Deflate;
            // neither is ever set back to false.
            if (responseEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) > -1)
                this.GZip = true;
            if (responseEncoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) <= -1)
                return;
            this.Deflate = true;
        }
    }
}
