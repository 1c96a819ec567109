using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.Cdn;
using Dalrotix.Core.Http;
using Dalrotix.Core.Security;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.Utilities;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit
{
	/// <summary>
	/// Checks the viability of a URL by testing HTTP and HTTPS variations
	/// with different subdomain configurations (www, root domain, none)
	/// </summary>
	public class HostResolutionChecker : IDisposable
	{
		private readonly ILogger _logger;
		private IWebRequesterConfig _config;
		private HostResolutionResults _results = new HostResolutionResults();
		private readonly Func<Uri, IWebRequesterConfig, CookieCollection, bool, bool, HttpRequestHttpWebResponseWrapper> _request;

		private bool _disposed;
		
        private class TlsSettings
        {
            public bool IsInternal { get; set; }
        }

        public HostResolutionChecker(ILogger logger, SubscriptionLicense license, IWebRequesterConfig config) :
            this(logger, license, config, StaticServiceProvider.Common.SettingsHelper.Settings, (uri, requestConfig, cookies, verifyCertificate, isInternal) =>
                HttpRequester.GetString(uri, requestConfig, cookies: cookies, verifyCertificate: verifyCertificate,
                    isInternal: isInternal))
        { }

        /// <summary>
        /// Internal constructor used for unit tests
        /// </summary>
        internal HostResolutionChecker(ILogger logger, SubscriptionLicense license, IWebRequesterConfig config,
            Settings settings,
            Func<Uri, IWebRequesterConfig, CookieCollection, bool, bool, HttpRequestHttpWebResponseWrapper> request)
		{
			ArgumentNullException.ThrowIfNull(logger);
			ArgumentNullException.ThrowIfNull(license);
			ArgumentNullException.ThrowIfNull(config);
			// The license type is attached to every log event from this checker.
			_logger = logger.ForContext(GetType()).ForContext("License", license.Type.ToString());
			_config = config ?? throw new ArgumentNullException(nameof(config));
			_request = request;
            BuildConfig(config, settings);
        }

        private void BuildConfig(IWebRequesterConfig config, Settings settings)
        {
            // The request configuration is rebuilt from the caller's config and the application
            // settings. Proxy values always come from the settings, and cookies are always
            // enabled.
            _config = new WebsiteAuditorConfiguration()
            {
                LocalProxyPort = settings.LocalProxyPort,
                ProxyHost = settings.ProxyHost,
                ProxyPassword = settings.ProxyPassword,
                ProxyUsername = settings.ProxyUsername,
                ProxyPort = settings.ProxyPort,
                HttpPassword = config.HttpPassword,
                HttpUsername = config.HttpUsername,
                IsHttpAuthenticationEnabled = config.IsHttpAuthenticationEnabled,
                EnableCookies = true,
                UserAgentString = UserAgentFixer.FixUserAgent(config.UserAgentString),
                AcceptLanguage = config.AcceptLanguage,
                CustomHeaders = config.CustomHeaders
            };

            // Fall back to the application settings if not set
            if (_config.UserAgentString.IsNullOrEmpty())
            {
                // Some hosts handle more that one User-Agent
                // We could create two HostResolutionChecker objects, and submit both UAs, but what would we do with the results?
                // For now, let's just go with the configured default UA
                _config.UserAgentString = settings.DefaultUserAgent == "Custom"
                    ? settings.CustomUserAgent
                    : UserAgentFixer.FixUserAgent(settings.DefaultUserAgent);
            }

            // Set default language if missing
            if (_config.AcceptLanguage.IsNullOrEmpty() && settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
            {
                _config.AcceptLanguage = settings.DefaultAcceptLanguage;
            }
        }

		/// <summary>
		/// Checks if the given URL is using a valid host
		/// </summary>
		public HostResolutionResults CheckResolutionStatus(string url, CookieCollection? cookies = null, bool formsAuthentication = false)
		{
			_logger.Information("Checking resolution status for URL: {Url}", url);
			
			var uri = UriHelper.TryCreate(url);
			return CheckResolutionStatus(uri, cookies, formsAuthentication);
		}

		/// <summary>
		/// Checks if the given URI is using a valid host
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="cookies"></param>
		/// <param name="formsAuthentication"></param>
		/// <param name="checkAllVariations">If true, will check all variations, even when start URL returns 200.  Useful for forms authentication.</param>
		public HostResolutionResults CheckResolutionStatus(Uri uri, CookieCollection? cookies = null, bool formsAuthentication = false, bool checkAllVariations = false)
		{
			// Each call starts from a fresh result object, so nothing from an earlier check
			// carries over. Any exception below returns whatever was filled in up to that point.
			_results = new HostResolutionResults();
			
			try
			{
				// Validate input
				if (IsInvalidUri(uri))
				{
					return _results;
				}
				
				InitializeResults(uri);

				string originalUrl = UriHelper.OriginalUrl(uri);
				
				// Process domain info
				ProcessDomainInfo(uri, out var isRootDomain, out var domain, out var port);
				
				// Preserve the caller's cookies separately from the (mutable) request set
				var sessionCookies = cookies;

				// Build the list of URLs to check
				_results.Urls = BuildUrlsToCheck(uri, domain, port, formsAuthentication, isRootDomain);
				
				// Configure request settings
				ConfigureHttpSettings();
				
				// Try the start URL first
				var tlsSettings = new TlsSettings {IsInternal = true};
				// The start URL is probed on its own first, with certificate checking on. On
				// success, `cookies` is replaced by the response's cookies, while `sessionCookies`
				// still holds the caller's set. If the request throws, `cookies` keeps the
				// caller's collection.
				var startUrlResult = TryRequestStartUrl(uri, ref cookies, ref tlsSettings);
				
				// Check if we can return early with the start URL result
				if (CanReturnEarlyWithStartUrlResult(checkAllVariations, startUrlResult, uri)) {
					// Providers are detected here only on the early-return path. On the full path,
					// ProcessStatusCode does it per response.
					var earlyCdnWafProviders = CdnWafDetector.Detect(startUrlResult.Headers);
					if (earlyCdnWafProviders != CdnWafProvider.None) {
						_results.CdnWafProviders |= earlyCdnWafProviders;
						_results.IsWebFirewall = true;
						_results.WebFirewall = _results.CdnWafProviders.ToDisplayString();
					}
					return _results;
				}

				// Check all URL variations in parallel
				CheckUrlsInParallel(cookies, sessionCookies, uri, tlsSettings.IsInternal, startUrlResult, originalUrl);
				
				// Analyze results and set flags
				AnalyzeResults(startUrlResult);
				
				// Log completion
				LogCompletionSummary();
				
				return _results;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to check resolution status for {Url}", uri?.AbsoluteUri ?? "null");
				return _results;
			}
		}

		/// <summary>
		/// Checks if URI is valid for processing
		/// </summary>
		private bool IsInvalidUri(Uri uri)
		{
			if (uri == null || uri.IsFile || uri.IsUnc)
			{
				_logger.Warning("Invalid URI provided or URI is file/UNC: {Url}", uri?.AbsoluteUri ?? "null");
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Initializes the results object with basic information
		/// </summary>
		private void InitializeResults(Uri uri)
		{
			_results.Domain = uri.Authority;
			_results.Protocol = uri.Scheme;
			// The user agent is interned because the same few strings repeat across many results.
			_results.UserAgent = string.Intern(_config.UserAgentString);
			_results.AcceptLanguage = _config.AcceptLanguage;
		}

		/// <summary>
		/// Configures HTTP settings for requests
		/// </summary>
		private void ConfigureHttpSettings()
		{
			// These values are written into the rebuilt config on every check and are shared by
			// all parallel requests.
			_config.HttpRequestTimeoutInSeconds = 5;
			_config.EnableCookies = true;
		}

		/// <summary>
		/// Attempts to make a request to the start URL
		/// </summary>
		private HttpRequestHttpWebResponseWrapper? TryRequestStartUrl(Uri uri, ref CookieCollection? cookies, ref TlsSettings tlsSettings)
		{
			HttpRequestHttpWebResponseWrapper? startUrlResult = null;
			
			try
			{
				startUrlResult = _request(uri, _config, cookies, true, tlsSettings.IsInternal);
				cookies = startUrlResult?.Cookies;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error checking start URL: {Url}", uri.AbsoluteUri);
			}
			
			return startUrlResult;
		}

		/// <summary>
		/// Determines if we can return early with the start URL result
		/// </summary>
		private bool CanReturnEarlyWithStartUrlResult(bool checkAllVariations, HttpRequestHttpWebResponseWrapper? startUrlResult, Uri uri)
		{
			if (startUrlResult == null)
			{
				return false;
			}
			
			// Only a 200 with a non-blank body can end the check early. A redirect, an error, an
			// empty page or an explicit request for all variations always goes on to the full
			// probe.
			if (checkAllVariations || startUrlResult.StatusCode != HttpStatusCode.OK || 
			    startUrlResult.Content.IsNullOrWhiteSpace())
			{
				return false;
			}
			
			// An early return needs the start URI's AbsoluteUri to match one of the built variants
			// exactly (ordinal comparison). Otherwise all variants are probed, even though the
			// start URL returned 200 with content.
			var identifiedResult = _results.Urls.FirstOrDefault(
				h => string.Equals(h.Url, uri.AbsoluteUri, StringComparison.Ordinal));
			
			if (identifiedResult != null)
			{
				identifiedResult.HttpStatus = (int) startUrlResult.StatusCode;
				_results.StartUrlIsBestOption = true;
				identifiedResult.IsStartUrl = true;
				
				// Parse result
				ParseContent(identifiedResult, startUrlResult);
				
				_logger.Information("Start URL is valid and accessible. No need to check variations.");
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Logs summary of the completed URL check
		/// </summary>
		private void LogCompletionSummary()
		{
			_logger.Information(
				"Completed URL resolution check. Valid URLs: {ValidCount}/{TotalCount}",
				_results.Urls.Count(u => u.HttpStatus == 200),
				_results.Urls.Count);
		}
		

		/// <summary>
		/// Processes domain information, including TLD, domain name, etc.
		/// </summary>
		private void ProcessDomainInfo(Uri uri, out bool isRootDomain, out string domain, out string port)
		{
			ArgumentNullException.ThrowIfNull(uri, nameof(uri));
			
			isRootDomain = false;
			domain = string.Empty;
			
			// Determine port
			port = DeterminePortString(uri);
			
			// Handle IP address case
			if (IPAddress.TryParse(uri.Host, out _))
			{
				// IP hosts skip the TLD lookup. The domain becomes the full authority including
				// any port, so the root-domain/www branch is never taken for them.
				HandleIpAddress(uri);
				domain = uri.Authority;
				return;
			}
			
			// Try normal domain lookup
			var lookup = new TldLookup(_logger);
			_results.Tld = lookup.Lookup(uri);
			
			// No TLD found, handle as special case
			if (string.IsNullOrEmpty(_results.Tld))
			{
				// Hosts with no known TLD, such as intranet names, are treated like IP addresses.
				// Their Tld stays empty in the variant URLs.
				HandleCustomAuthority(uri);
				domain = uri.Authority;
				return;
			}
			
			// Process domain based on TLD
			ProcessRegularDomain(uri, out isRootDomain, out domain);
		}
		
		/// <summary>
		/// Determines port string based on the URI (empty for 80/443, otherwise :{port})
		/// </summary>
		private string DeterminePortString(Uri uri)
		{
			ArgumentNullException.ThrowIfNull(uri, nameof(uri));
			return uri.Port == 80 || uri.Port == 443 ? string.Empty : $":{uri.Port}";
		}
		
		/// <summary>
		/// Processes a regular domain with normal TLD
		/// </summary>
		private void ProcessRegularDomain(Uri uri, out bool isRootDomain, out string domain)
		{
			ArgumentNullException.ThrowIfNull(uri, nameof(uri));
			
			isRootDomain = false;
			string hostname = uri.Host;
			
			try
			{
				int authorityTldIndex = hostname.LastIndexOf(_results.Tld!, StringComparison.OrdinalIgnoreCase);
				string[] elements = hostname[..authorityTldIndex].Split('.', StringSplitOptions.RemoveEmptyEntries);
				
				domain = elements.LastOrDefault() ?? string.Empty;
				
				// Check for empty domain
				if (string.IsNullOrWhiteSpace(domain))
				{
					_logger.Warning("Could not extract domain from host: {Host}", uri.Host);
					return;
				}
				
				// Set domain as valid and build root domain
				_results.IsValid = true;
				_results.RootDomain = domain + _results.Tld + DeterminePortString(uri);
				
				// Check if this is a root domain (not a subdomain)
				if (elements.Length <= 2)
				{
					var firstElement = elements.FirstOrDefault() ?? string.Empty;
					isRootDomain = string.Equals(domain, firstElement, StringComparison.Ordinal);
					_results.IsWww = string.Equals(firstElement, "www", StringComparison.Ordinal);
				}
			}
			catch (Exception)
			{
				// Re-throw the exception to maintain original error handling
				throw;
			}
		}
		
		/// <summary>
		/// Handles the case where the host is an IP address
		/// </summary>
		private void HandleIpAddress(Uri uri)
		{
			ArgumentNullException.ThrowIfNull(uri, nameof(uri));
			SetCommonResultProperties(uri);
		}
		
		/// <summary>
		/// Handles the case where no TLD is found
		/// </summary>
		private void HandleCustomAuthority(Uri uri)
		{
			ArgumentNullException.ThrowIfNull(uri, nameof(uri));
			SetCommonResultProperties(uri);
		}
		
		/// <summary>
		/// Sets common properties for special cases
		/// </summary>
		private void SetCommonResultProperties(Uri uri)
		{
			ArgumentNullException.ThrowIfNull(uri, nameof(uri));
			
			_results.Domain = uri.Authority;
			_results.IsValid = true;
			_results.RootDomain = uri.Authority;
		}
		
		/// <summary>
		/// Build the list of URLs to check
		/// </summary>
		private List<HostResolutionResult> BuildUrlsToCheck(Uri uri, string domain, string port, bool formsAuthentication, bool isRootDomain)
		{
			var urls = new List<HostResolutionResult>();
			
			// Forms authentication always uses original URL
			if (formsAuthentication)
			{
				urls.Add(new HostResolutionResult
				{
					Url = uri.AbsoluteUri,
					Protocol = Uri.UriSchemeHttps,
					Subdomain = $"https://{domain}{_results.Tld}{port}"
				});
			}
			// Root domains or www subdomains need special handling
			else if (isRootDomain || _results.IsWww)
			{
				// Add root domain variations
				urls.Add(new HostResolutionResult 
				{ 
					Url = $"https://{domain}{_results.Tld}{port}{uri.PathAndQuery}", 
					Protocol = Uri.UriSchemeHttps, 
					Subdomain = $"https://{domain}{_results.Tld}{port}" 
				});
				
				urls.Add(new HostResolutionResult 
				{ 
					Url = $"http://{domain}{_results.Tld}{port}{uri.PathAndQuery}", 
					Protocol = Uri.UriSchemeHttp, 
					Subdomain = $"http://{domain}{_results.Tld}{port}" 
				});
				
				// Add www subdomain variations
				urls.Add(new HostResolutionResult 
				{ 
					Url = $"https://www.{domain}{_results.Tld}{port}{uri.PathAndQuery}", 
					Protocol = Uri.UriSchemeHttps, 
					Subdomain = $"https://www.{domain}{_results.Tld}{port}" 
				});
				
				urls.Add(new HostResolutionResult 
				{ 
					Url = $"http://www.{domain}{_results.Tld}{port}{uri.PathAndQuery}", 
					Protocol = Uri.UriSchemeHttp, 
					Subdomain = $"http://www.{domain}{_results.Tld}{port}" 
				});
			}
			// Simple case - just try HTTPS and HTTP versions of start URL
			else
			{
				urls.Add(new HostResolutionResult 
				{ 
					Url = $"https://{_results.Domain}{uri.PathAndQuery}", 
					Protocol = Uri.UriSchemeHttps, 
					Subdomain = $"https://{domain}{_results.Tld}{port}" 
				});
				
				urls.Add(new HostResolutionResult 
				{ 
					Url = $"http://{_results.Domain}{uri.PathAndQuery}", 
					Protocol = Uri.UriSchemeHttp, 
					Subdomain = $"http://{domain}{_results.Tld}{port}" 
				});
			}
			
			return urls;
		}
		
		/// <summary>
		/// Check all URL variations in parallel
		/// </summary>
		private void CheckUrlsInParallel(CookieCollection? cookies, CookieCollection? sessionCookies, Uri startUri, bool isInternal, HttpRequestHttpWebResponseWrapper? startUrlResult, string startUrl)
		{
			var tasks = new List<Task>();
			
			foreach (var hostResolutionResult in _results.Urls)
			{
				// Each variant gets a long-running task, so the blocking request calls run on
				// their own threads. Every task writes only its own HostResolutionResult, apart
				// from the shared CDN/WAF and TLS fields on _results.
				var task = Task.Factory.StartNew(
					() => SendRequest(hostResolutionResult, startUrl, cookies, sessionCookies, startUri, isInternal),
                    CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
				
				tasks.Add(task);
			}
			
			try
			{
				const int timeout = 10000;
				
				// The 10 second overall wait sits on top of the 5 second per-request timeout set
				// in ConfigureHttpSettings. When it elapses, analysis goes ahead with whatever
				// statuses have been written by then.
				if (!Task.WaitAll(tasks.ToArray(), timeout))
				{
					_logger.Warning(
						"Some URL checks timed out after 10 seconds for {Url}",
						startUrl);
				}
			}
			catch (AggregateException ae)
			{
				foreach (var ex in ae.Flatten().InnerExceptions)
				{
					_logger.Error(ex, "Task failed during parallel URL checking for {Url}", startUrl);
				}
			}
			
			// Copy start URL result if available
			if (startUrlResult != null)
			{
				// SendRequest marks IsStartUrl by comparing against the original URL. The status
				// from the first start-URL request then overrides the one from the parallel probe
				// of the same URL.
				foreach (var result in _results.Urls)
				{
					if (result != null && result.IsStartUrl)
					{
						result.HttpStatus = (int) startUrlResult.StatusCode;
					}
				}
			}
		}
		
		/// <summary>
		/// Analyze results and set flags based on the URLs checked
		/// </summary>
		private void AnalyzeResults(HttpRequestHttpWebResponseWrapper? startUrlResult)
		{
			// Check if multiple URLs return 200
			_results.MutlipleResolutions = _results.Urls.Count(u => u.HttpStatus == 200) > 1;
			
			// Sort results for preference
			var results = _results.Urls;

            // Ascending status puts 200 first, then 204, then 3xx and 4xx. Within a status,
            // crawlable results come first, then those not linking another domain. Status 0 (no
            // response) is kept out here and appended last.
            _results.Urls = results
                .Where(h => h.HttpStatus >= 200)
                .OrderBy(h => h.HttpStatus)
                .ThenByDescending(h => h.IsCrawlable).ThenBy(h => h.LinksAnotherDomain)
                .ToList();
			
			// Add failed URLs at the end
			if (results.Any(h => h.HttpStatus < 200))
			{
				_results.Urls.AddRange(results.Where(h => h.HttpStatus < 200));
			}
			
			// Count valid URLs
			var successCount = results.Count(h => h.HttpStatus == 200);
			
			// Set validity flags
			_results.AllUrlsAreValid = successCount == results.Count;
			_results.SomeUrlsAreValid = successCount > 1;
			
			// Determine if start URL is the best option
			_results.StartUrlIsBestOption = _results.Urls.Count(
				u => u.HttpStatus == 200 && u.IsStartUrl && !u.LinksAnotherDomain) == 1;
			
			// If no definitive start URL is the best option, pick one
			if (!_results.StartUrlIsBestOption)
			{
				// When no variant returned 200, no result is flagged as best and
				// StartUrlIsBestOption stays false.
				var bestOption = _results.Urls.FirstOrDefault(u => u.HttpStatus == 200);

				if (bestOption != null)
				{
					bestOption.IsBestOption = true;
					
					if (bestOption.IsStartUrl)
					{
						_results.StartUrlIsBestOption = true;
					}
				}
			}
		}
		
		/// <summary>
		/// Determines which cookies apply to a probed target and builds a new collection to send. Returns null when nothing qualifies (target differs by host, or is plain HTTP and only received Secure cookies), so callers keep sending no cookies.
		/// </summary>
		internal static CookieCollection? CookiesFor(Uri target, Uri startUri, CookieCollection? responseCookies, CookieCollection? sessionCookies)
		{
			// Probes to a different host get no cookies
			if (!string.Equals(target.Host, startUri.Host, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			var overHttps = target.Scheme == Uri.UriSchemeHttps;
			var sameScheme = string.Equals(target.Scheme, startUri.Scheme, StringComparison.OrdinalIgnoreCase);

			var sent = new CookieCollection();
			var names = new HashSet<string>(StringComparer.Ordinal);

			// Response cookies of the start URL apply to the same host on either scheme
			Append(responseCookies, overHttps, names, sent);

			// The caller's session cookies only apply where the target uses the same scheme
			if (sameScheme)
			{
				Append(sessionCookies, overHttps, names, sent);
			}

			// Null is returned instead of an empty collection, so a request with nothing to send
			// looks the same as one with no cookies at all.
			return sent.Count > 0 ? sent : null;
		}

		/// <summary>
		/// Appends cookies not already present (by name), honouring the Secure flag on non-HTTPS targets
		/// </summary>
		private static void Append(CookieCollection? cookies, bool overHttps, HashSet<string> names, CookieCollection sent)
		{
			if (cookies == null)
			{
				return;
			}

			for (var i = 0; i < cookies.Count; i++)
			{
				var cookie = cookies[i];

				// RFC 6265: Secure cookies must never be sent over plain HTTP
				if (!overHttps && cookie.Secure)
				{
					continue;
				}

				// Names are matched ordinally and the first cookie seen wins. Because response
				// cookies are appended before session cookies, a fresh server value shadows a
				// caller cookie with the same name.
				if (names.Add(cookie.Name))
				{
					sent.Add(cookie);
				}
			}
		}

		/// <summary>
		/// Sends a request to a specific URL variation
		/// </summary>
		private void SendRequest(HostResolutionResult hostResolutionResult, string startUrl, CookieCollection? cookies, CookieCollection? sessionCookies, Uri startUri, bool isInternal)
		{
			try
			{
				if (string.Equals(hostResolutionResult.Url, startUrl, StringComparison.Ordinal))
				{
					hostResolutionResult.IsStartUrl = true;
				}

				var uri = UriHelper.TryCreate(hostResolutionResult.Url);
				if (uri == null) {
					_logger.Warning("Could not create URI from URL: {Url}", hostResolutionResult.Url);
					return;
				}
                // Cookies are filtered per target. Response cookies from the start URL go to the
                // same host on either scheme, caller session cookies go only to the same scheme,
                // and Secure cookies are dropped over plain HTTP.
                var requestCookies = CookiesFor(uri, startUri, cookies, sessionCookies);
                var response = _request(uri, _config, requestCookies, true, isInternal);
				hostResolutionResult.HttpStatus = (int) response.StatusCode;
				hostResolutionResult.HttpDescription = response.StatusDescription;
				
				// Handle cookies
				if (cookies != null)
				{
					// This is set whenever the start request produced a cookie collection, even if
					// none of those cookies was sent to this variant.
					hostResolutionResult.RequiresCookies = true;
				}
				
				// Handle non-success status codes
				if (response.StatusCode == 0)
				{
					var ex = response.WebException ?? response.Exception;
					
					if (ex != null)
					{
                        // Check for TLS 1.3 being disabled on the client (actionable, unlike a generic TLS failure)
                        if (Tls13Support.IsTlsVersionException(ex) && Tls13Support.Check() != Tls13Status.Available)
                        {
                            hostResolutionResult.HttpDescription = "TLS 1.3 is disabled on this computer. Dalrotix cannot connect to this site due to a TLS connection problem. Enable TLS 1.3 on this PC and try again.";
                            _results.IsTls13Required = true;
                            _results.Tls13Message = hostResolutionResult.HttpDescription;
                            _logger.Warning("TLS 1.3 required but disabled for {Url}", hostResolutionResult.Url);
							// Returning here skips status processing and content parsing, so this
							// variant keeps its status 0 and its default crawlable flag.
							return;
						}
						
						// Update error messages
						if (response.WebException != null)
						{
							hostResolutionResult.HttpDescription = response.WebException.Message;
							_logger.Warning(response.WebException, "Request failed for {Url}", hostResolutionResult.Url);
						}
						else if (response.Exception != null)
						{
							hostResolutionResult.HttpDescription = response.Exception.Message;
							_logger.Warning(response.Exception, "Request failed for {Url}", hostResolutionResult.Url);
						}
					}
				}
				
				// Process status code
				hostResolutionResult.IsCrawlable = false;
				ProcessStatusCode(hostResolutionResult, response);
				
				// Parse the content
				ParseContent(hostResolutionResult, response);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Failed to send request to {Url}", hostResolutionResult.Url);
			}
		}
		
		/// <summary>
		/// Processes HTTP status codes and sets flags
		/// </summary>
		private void ProcessStatusCode(HostResolutionResult hostResolutionResult, HttpRequestHttpWebResponseWrapper httpResponseResults)
		{
			var statusCode = hostResolutionResult.HttpStatus;
			
			switch (statusCode)
			{
				case 0:
				case 400:
				case 403:
					// Detect CDN/WAF (e.g., Cloudflare, Akamai, AWS CloudFront)
					var httpStatusCdnWafProviders = CdnWafDetector.Detect(httpResponseResults.Headers);
					if (httpStatusCdnWafProviders != CdnWafProvider.None)
					{
						_results.CdnWafProviders |= httpStatusCdnWafProviders;
						_results.IsWebFirewall = true;
						_results.WebFirewall = _results.CdnWafProviders.ToDisplayString();
						_logger.Warning("CDN/WAF detected: {Providers} for {Url}", _results.WebFirewall, hostResolutionResult.Url);
					}
					
					// The hint is appended to the existing description. For status 0 that
					// description is the exception message set above.
					hostResolutionResult.HttpDescription += " - try changing the User-Agent in advanced settings";
					break;

				case 200:
				case 204:
				case 401:
                    // Detect CDN/WAF (e.g., Cloudflare, Akamai, AWS CloudFront) — accumulate all detected providers
                    var cdnWafProviders = CdnWafDetector.Detect(httpResponseResults.Headers);
					if (cdnWafProviders != CdnWafProvider.None)
					{
						_results.CdnWafProviders |= cdnWafProviders;
						_results.IsWebFirewall = true;
						_results.WebFirewall = _results.CdnWafProviders.ToDisplayString();
					}
					
					hostResolutionResult.IsCrawlable = true;
					
					// Log successful access
					if (statusCode == 200)
					{
						_logger.Debug("URL is accessible: {Url}", hostResolutionResult.Url);
					}
					break;

				case 305:
				case 306:
					// Proxy related issues
					hostResolutionResult.HttpDescription += " - please check your proxy settings";
					_logger.Warning("Proxy-related status code {StatusCode} for {Url}", statusCode, hostResolutionResult.Url);
					break;
				
				default:
					if (statusCode is >= 300 and <= 399)
					{
						hostResolutionResult.IsCrawlable = true;
                        // The Location header is resolved against the probed URL, so relative
                        // redirects become absolute. When it cannot be parsed, RedirectedUrl stays
                        // null but the result is still marked crawlable.
                        var redirectUri = UriHelper.TryCreate(httpResponseResults.Location, UriHelper.TryCreate(hostResolutionResult.Url));
                        hostResolutionResult.RedirectedUrl = redirectUri != null ? UriHelper.OriginalUrl(redirectUri) : null;
						hostResolutionResult.IsRedirectedCrawlable = true;

                        _logger.Debug("Redirect detected: {OriginalUrl} → {RedirectUrl}",
							hostResolutionResult.Url, hostResolutionResult.RedirectedUrl);
					}
					break;
			}
		}
		
		/// <summary>
		/// Parses HTML content to detect links to other domains
		/// </summary>
		private void ParseContent(HostResolutionResult hostResolutionResult, HttpRequestHttpWebResponseWrapper httpResponseResults)
		{
			// Only process HTML content
			if (hostResolutionResult.HttpStatus != 200 || httpResponseResults.Content.IsNullOrWhiteSpace())
				return;
			
			var matchingLinkCount = 0;
			var nonMatchingLinkCount = 0;
			var otherDomainLinks = new Dictionary<string, int>(StringComparer.Ordinal);
			
			try
			{
				// Create a queryable HTML document from the response content
				var document = QueryableHtmlDocumentFactory.ToQueryableHtmlDocument(httpResponseResults.Content.AsMemory(), _logger);
				
				// Get all links from the document
				var links = document.QuerySelectorAll("a[href]");
				
				// Process links by index to avoid implicit enumerator allocation
				for (int i = 0; i < links.Length; i++) {
					var link = links[i];
					string href = link.GetAttribute("href");
					
					if (string.IsNullOrEmpty(href))
						continue;
					
					// Count relative links as matching (they're on our domain)
					if (!href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
					    !href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					{
						matchingLinkCount++;
						continue;
					}
					
					// Create URI to analyze the host
					var linkUri = UriHelper.TryCreate(href);
					if (linkUri == null) continue;
					
					// Check if this is for our root domain
					if (!linkUri.Host.Contains(_results.RootDomain, StringComparison.OrdinalIgnoreCase))
						continue;
					
					// If specifically linking to our subdomain, it's good
					if (href.StartsWith(hostResolutionResult.Subdomain, StringComparison.OrdinalIgnoreCase))
					{
						matchingLinkCount++;
						continue;
					}
					
					// This is linking to our root domain but not specifically to this subdomain
					nonMatchingLinkCount++;
					
					// Track which specific subdomains are being linked to
					var targetSubdomain = linkUri.Scheme + "://" + linkUri.Host;
					
					if (!otherDomainLinks.TryAdd(targetSubdomain, 1))
					{
						otherDomainLinks[targetSubdomain]++;
					}
				}
				
				// Dispose HtmlDocument
				document.Dispose();
				
				// Analyze link patterns
				AnalyzeLinkPatterns(hostResolutionResult, matchingLinkCount, nonMatchingLinkCount, otherDomainLinks);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error parsing HTML content for {Url}", hostResolutionResult.Url);
			}
		}
		
		/// <summary>
		/// Analyzes link patterns to determine if URL should redirect to another domain
		/// </summary>
		private static void AnalyzeLinkPatterns(HostResolutionResult hostResolutionResult, int matchingLinkCount, int nonMatchingLinkCount, Dictionary<string, int> links)
		{
			// If all links are internal and we have some links
			if (nonMatchingLinkCount == 0 && matchingLinkCount >= 0)
			{
				hostResolutionResult.LinksAnotherDomain = false;
				return;
			}

			// If more links are external than internal, suggest it should redirect
			if (nonMatchingLinkCount > matchingLinkCount)
			{
				// Find most linked external domain
				var mostLinkedDomain = links.MaxBy(l => l.Value);
				
				hostResolutionResult.LinkedDomain = mostLinkedDomain.Key;
				hostResolutionResult.LinksAnotherDomain = true;
			}
			// Otherwise leave as is (no change to LinksAnotherDomain)
		}

		/// <summary>
		/// Disposes resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes resources
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
            if (_disposed)
            {
                return;
            }

            // No resources are held. The flag only makes repeated Dispose calls no-ops.
            _disposed = true;
        }
    }
}
