/*
 * Sends HTTP requests for a site crawler and turns every outcome, success or failure, into a
 * CrawledPage that holds timing, a response wrapper, exception details and, when allowed, page
 * content. At construction it probes the configured site once to choose the TLS protocol that the
 * shared HttpRequestBuilder then uses for every later request. MakeRequest fetches a page and asks
 * a caller-supplied decision function whether to download its body. MakeResourceRequest goes
 * through MakeRequest without an audit crawl. MakeHttpStatusRequest checks status with HEAD or GET
 * and falls back to a plain GET on 403 or 405. Internal HTML responses feed the shared CookieJar
 * when cookies are enabled.
 */
using System;
using System.Net;
using System.Diagnostics.CodeAnalysis;
using HtmlAgilityPack;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Http;
using Dalrotix.Common.Extensions;
using Rebex.Net;
using System.Diagnostics;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Crawler
{
	internal class PageRequester : IPageRequester
	{
		private readonly IWebsiteAuditorConfiguration _config;
		/// <summary>
		/// Every request method builds its request from this single builder, so the TLS protocol
		/// set on it by GetTlsVersion applies to the whole crawl.
		/// </summary>
		private readonly HttpRequestBuilder _webRequestBuilder;
		private readonly IWebContentExtractor _extractor;
		private readonly System.Threading.CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// Passes a null extractor, so the constructor falls back to a new WebContentExtractor.
		/// </summary>
		public PageRequester(IWebsiteAuditorConfiguration config, System.Threading.CancellationTokenSource cancellationTokenSource)
			: this(config, null, cancellationTokenSource)
		{
		}

		public PageRequester(IWebsiteAuditorConfiguration config, IWebContentExtractor contentExtractor, System.Threading.CancellationTokenSource cancellationTokenSource)
		{
			if (config == null)
			{
				throw new ArgumentNullException("config");
			}

			this._config = config;
			this._cancellationTokenSource = cancellationTokenSource;
			// The builder starts on TLS 1.3 and must exist before GetTlsVersion runs, because the
			// probe builds its request from it and may change its protocol.
			this._webRequestBuilder = new HttpRequestBuilder(config, config.Url, TlsProtocol.Tls13);
			this.GetTlsVersion();

			this._extractor = contentExtractor ?? new WebContentExtractor();
		}

		/// <summary>
		/// Plain http skips the probe and sets TLS 1.2. For other schemes one request goes to the
		/// configured Uri. On success the builder adopts the negotiated protocol. A secure-channel
		/// failure with no response lowers it to TLS 1.2. Any other failure leaves TLS 1.3 in
		/// place.
		/// </summary>
		private void GetTlsVersion()
		{
			if (this._config.Uri.Scheme == "http")
			{
				this._webRequestBuilder.UpdateTls(TlsProtocol.Tls12);
				return;
			}

			HttpResponse res = null;

			try
			{
				// Passes true where the other calls pass isInternal, so the probe is built as an
				// internal request.
				var request = this._webRequestBuilder.BuildRequestObject(this._config.Uri, null, null, null, false, true);
				res = (HttpResponse)request.GetResponse();
			}
			catch (WebException webEx)
			{
				if (webEx.Status == WebExceptionStatus.SecureChannelFailure)
				{
					// A handshake failure with no response means no TLS 1.3 session was set up, so
					// the next attempt uses TLS 1.2.
					if (webEx.Response == null)
					{
						this._webRequestBuilder.UpdateTls(TlsProtocol.Tls12);
					}
				}
			}
			catch
			{
				;
			}
			finally
			{
				if (res != null)
				{

					// Records the protocol the server actually negotiated, so later requests reuse
					// it instead of the TLS 1.3 default.
					this._webRequestBuilder.UpdateTls(res.Cipher.Protocol);

					res?.Close();
					res?.Dispose();
				}
			}
		}

		/// <summary>
		/// The decision function always allows, so content is downloaded for every response with an
		/// OK status.
		/// </summary>
		public virtual CrawledPage MakeRequest(Uri uri, WebsiteAuditCrawl websiteAuditCrawl, UriSource uriSource = UriSource.Anchor, string acceptedLanguage = null, Boolean isInternal = false, Boolean enablePerformance = false)
		{
			return MakeRequest(uri, websiteAuditCrawl, (x) => new CrawlDecision { Allow = true }, uriSource, acceptedLanguage, isInternal, enablePerformance);
		}

		/// <summary>
		/// Never throws except for a null uri. Transport and other failures are stored on the
		/// returned page instead, so callers must check Exception and WebException.
		/// </summary>
		public virtual CrawledPage MakeRequest(Uri uri, WebsiteAuditCrawl websiteAuditCrawl, Func<CrawledPage, CrawlDecision> shouldDownloadContent, UriSource uriSource = UriSource.Anchor, string acceptedLanguage = null, Boolean isInternal = false, Boolean enablePerformance = false)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			var crawledPage = new CrawledPage(uri, false);
			HttpResponse httpResponse = null;
			Stopwatch sWatch = null;

			// Set here so the finally block has a value even if building the request throws. In
			// that case the stopwatch is null and RequestCompleted equals this start time.
			var requestStart = DateTime.Now;

			try
			{
				var webRequestObject = this._webRequestBuilder.BuildRequestObject(uri, null, null, acceptedLanguage, false, isInternal);

				// Set this manually as a new DateTime object,
				// so there's no funny business with disposal.
				requestStart = DateTime.Now;

				// RequestCompleted is computed as start plus stopwatch time, so a request started
				// at 10:00:00.000 that takes 250 ms completes at 10:00:00.250, regardless of later
				// clock changes.
				sWatch = Stopwatch.StartNew();
				crawledPage.RequestStarted = requestStart;

				httpResponse = (HttpResponse)webRequestObject.GetResponse();
				sWatch.Stop();
			}
			catch (WebException e)
			{
				// A canceled request is reported as a timeout, with a new WebException carrying
				// the Timeout status in place of the original.
				if (e.Status == WebExceptionStatus.RequestCanceled)
				{
					crawledPage.Exception = new Exception("Connection Timeout");
					crawledPage.WebException = new WebException("Connection Timeout", WebExceptionStatus.Timeout);
				}
				else
				{
					crawledPage.Exception = e.GetBaseException();
					crawledPage.WebException = e;
				}

				// Error statuses such as 404 arrive as a WebException that still carries the
				// response, so the status code and headers are kept.
				if (e.Response != null)
				{
					httpResponse = (HttpResponse)e.Response;
				}
			}
			catch (Exception e)
			{
				crawledPage.Exception = e;
			}
			finally
			{
				// Stopped again here because an exception skips the Stop call inside the try
				// block.
				sWatch?.Stop();

				crawledPage.RequestCompleted = requestStart.AddMilliseconds((sWatch != null ? sWatch.Elapsed.TotalMilliseconds : 0));

				if (httpResponse != null)
				{
					// The wrapper is attached before the decision runs, so shouldDownloadContent
					// can inspect the status and headers but not the content.
					crawledPage.HttpWebResponse = new HttpRequestHttpWebResponseWrapper(httpResponse);

					// Only pull the content if the request was OK.
					if (httpResponse.StatusCode.IsOk())
					{
						// Only OK statuses reach the decision function, so for any other status
						// this method leaves CrawlDecision unset and Content empty.
						crawledPage.CrawlDecision = shouldDownloadContent(crawledPage);
						if (crawledPage.CrawlDecision.Allow)
						{
							crawledPage.Content = this._extractor.GetContent(httpResponse);
						}

						//// For internal URLs, add cookie data to the cookie jar
						if (isInternal && crawledPage.HttpWebResponse.ContentType != null
							&& crawledPage.HttpWebResponse.ContentType.IndexOf("html", StringComparison.InvariantCultureIgnoreCase) > -1
							&& this._config.EnableCookies)
						{
							CookieJar.AddCoookies(crawledPage.HttpWebResponse);
						}
					}


					// Closed last, because content extraction and the cookie harvest both read
					// from the live response.
					httpResponse?.Close();
					httpResponse?.Dispose();
				}
			}

			return crawledPage;
		}

		/// <summary>
		/// The head flag selects a HEAD or a browser-like GET; both paths can end in a plain GET
		/// fallback.
		/// </summary>
		public virtual CrawledPage MakeHttpStatusRequest(Uri uri, Boolean head = false, Boolean isInternal = false)
		{
			if (head)
			{
				return this.MakeHeadHttpStatusRequest(uri, isInternal);
			}

			return this.MakeGetHttpStatusRequest(uri, isInternal);
		}

		private CrawledPage MakeHeadHttpStatusRequest(Uri uri, Boolean isInternal = false)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			var crawledPage = new CrawledPage(uri, false);
			HttpResponse httpResponse = null;

			Stopwatch sWatch = null;

			var requestStart = DateTime.Now;

			try
			{
				var webRequestObject = this._webRequestBuilder.BuildRequestObject(uri, null, null, null, false, isInternal);
				// HEAD asks for headers only, which is enough to read a status without downloading
				// the body.
				webRequestObject.Method = "HEAD";
				webRequestObject.KeepAlive = true;

				// Set this manually as a new DateTime object,
				// so there's no funny business with disposal.
				requestStart = DateTime.Now;

				sWatch = Stopwatch.StartNew();
				crawledPage.RequestStarted = requestStart;
				httpResponse = (HttpResponse)webRequestObject.GetResponse();
				sWatch.Stop();
			}
			catch (WebException e)
			{
				if (e.Status == WebExceptionStatus.RequestCanceled)
				{
					crawledPage.Exception = new Exception("Connection Timeout");
					crawledPage.WebException = new WebException("Connection Timeout", WebExceptionStatus.Timeout);
				}
				else
				{
					crawledPage.Exception = e.GetBaseException();
					crawledPage.WebException = e;
				}

				if (e.Response != null)
				{
					httpResponse = (HttpResponse)e.Response;
				}
			}
			catch (Exception e)
			{
				// Unlike the GET variants, this stores the innermost exception rather than the
				// caught one.
				crawledPage.Exception = e.GetBaseException();
			}
			finally
			{
				sWatch?.Stop();

				crawledPage.RequestCompleted = requestStart.AddMilliseconds((sWatch != null ? sWatch.Elapsed.TotalMilliseconds : 0));

				if (httpResponse != null)
				{
					// Some servers reject HEAD with 403 or 405, so the status is fetched again
					// with a plain GET. isInternal is not passed, so the retry is built as a
					// non-internal request. The page from the HEAD attempt, with its timing and
					// errors, is replaced.
					if (httpResponse.StatusCode == HttpStatusCode.Forbidden || httpResponse.StatusCode == HttpStatusCode.MethodNotAllowed)
					{
						crawledPage = this.MakeHttpStatusRequestWithGet(uri);
					}
					else
					{
						crawledPage.HttpWebResponse = new HttpRequestHttpWebResponseWrapper(httpResponse);
					}

					// For internal URLs, add cookie data to the cookie jar
					if (isInternal && crawledPage.HttpWebResponse != null && crawledPage.HttpWebResponse.ContentType != null 
						&& crawledPage.HttpWebResponse.ContentType.IndexOf("html", StringComparison.InvariantCultureIgnoreCase) > -1
						&& this._config.EnableCookies)
					{
						CookieJar.AddCoookies(crawledPage.HttpWebResponse);
					}

					// The HEAD response is closed only after any GET retry and cookie handling
					// have finished.
					httpResponse.Close();
					httpResponse.Dispose();
				}
				else
				{
					// No response at all, for example a connection failure, also falls back to a
					// GET, so the HEAD error details are not returned.
					crawledPage = this.MakeHttpStatusRequestWithGet(uri);
				}
			}

			return crawledPage;
		}

		private CrawledPage MakeGetHttpStatusRequest(Uri uri, Boolean isInternal = false)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			var crawledPage = new CrawledPage(uri, false);
			HttpResponse httpResponse = null;
			Stopwatch sWatch = null;

			var requestStart = DateTime.Now;

			try
			{
				var webRequestObject = this._webRequestBuilder.BuildRequestObject(uri, null, null, null, false, isInternal);
				// 5 * 1000 = 5000 ms, overriding whatever timeout the builder set.
				webRequestObject.Timeout = 5 * 1000;
				webRequestObject.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
				// The referer is the scheme and host of the target with a trailing slash, so every
				// request appears to come from the site's root page.
				webRequestObject.Referer = uri.Scheme + "://" + uri.Host + "/"; ;
				webRequestObject.Method = "GET";
				webRequestObject.Headers.Add("Accept-Language", "en-US,en;q=0.5");
				webRequestObject.Headers.Add("Accept-Encoding", "gzip, deflate, br");
				webRequestObject.KeepAlive = true;

				// Set this manually as a new DateTime object,
				// so there's no funny business with disposal.
				requestStart = DateTime.Now;

				sWatch = Stopwatch.StartNew();
				crawledPage.RequestStarted = requestStart;
				httpResponse = (HttpResponse)webRequestObject.GetResponse();
				sWatch.Stop();
			}
			catch (WebException e)
			{
				if (e.Status == WebExceptionStatus.RequestCanceled)
				{
					crawledPage.Exception = new Exception("Connection Timeout");
					crawledPage.WebException = new WebException("Connection Timeout", WebExceptionStatus.Timeout);
				}
				else
				{
					crawledPage.Exception = e.GetBaseException();
					crawledPage.WebException = e;
				}

				if (e.Response != null)
				{
					httpResponse = (HttpResponse)e.Response;
				}
			}
			catch (Exception e)
			{
				crawledPage.Exception = e;
			}
			finally
			{
				sWatch?.Stop();

				crawledPage.RequestCompleted = requestStart.AddMilliseconds((sWatch != null ? sWatch.Elapsed.TotalMilliseconds : 0));

				if (httpResponse != null)
				{
					// Retries with the plain GET, which drops the browser-like headers and the
					// 5-second timeout but keeps isInternal.
					if (httpResponse.StatusCode == HttpStatusCode.Forbidden || httpResponse.StatusCode == HttpStatusCode.MethodNotAllowed)
					{
						crawledPage = this.MakeHttpStatusRequestWithGet(uri, isInternal);
					}
					else
					{
						crawledPage.HttpWebResponse = new HttpRequestHttpWebResponseWrapper(httpResponse);
					}

					// For internal URLs, add cookie data to the cookie jar
					if (isInternal && crawledPage.HttpWebResponse != null && crawledPage.HttpWebResponse.ContentType != null
						&& crawledPage.HttpWebResponse.ContentType.IndexOf("html", StringComparison.InvariantCultureIgnoreCase) > -1
						&& this._config.EnableCookies)
					{
						CookieJar.AddCoookies(crawledPage.HttpWebResponse);
					}

					httpResponse.Close();
					httpResponse.Dispose();
				}
			}

			return crawledPage;
		}

		/// <summary>
		/// The terminal step of both status paths: a plain GET with no further fallback, so the
		/// retries cannot loop.
		/// </summary>
		private CrawledPage MakeHttpStatusRequestWithGet(Uri uri, Boolean isInternal = false)
		{
			if (uri == null)
			{
				throw new ArgumentNullException("uri");
			}

			var crawledPage = new CrawledPage(uri, false);
			HttpResponse httpResponse = null;
			Stopwatch sWatch = null;

			var requestStart = DateTime.Now;

			try
			{
				var webRequestObject = this._webRequestBuilder.BuildRequestObject(uri, null, null, null, false, isInternal);
				webRequestObject.Method = "GET";
				webRequestObject.KeepAlive = true;

				// Set this manually as a new DateTime object,
				// so there's no funny business with disposal.
				requestStart = DateTime.Now;

				sWatch = Stopwatch.StartNew();
				crawledPage.RequestStarted = requestStart;
				httpResponse = (HttpResponse)webRequestObject.GetResponse();
				sWatch.Stop();
			}
			catch (WebException e)
			{
				if (e.Status == WebExceptionStatus.RequestCanceled)
				{
					crawledPage.Exception = new Exception("Connection Timeout");
					crawledPage.WebException = new WebException("Connection Timeout", WebExceptionStatus.Timeout);
				}
				else
				{
					crawledPage.Exception = e.GetBaseException();
					crawledPage.WebException = e;
				}

				if (e.Response != null)
				{
					httpResponse = (HttpResponse)e.Response;
				}
			}
			catch (Exception e)
			{
				crawledPage.Exception = e;
			}
			finally
			{
				sWatch?.Stop();

				crawledPage.RequestCompleted = requestStart.AddMilliseconds((sWatch != null ? sWatch.Elapsed.TotalMilliseconds : 0));

				if (httpResponse != null)
				{
					crawledPage.HttpWebResponse = new HttpRequestHttpWebResponseWrapper(httpResponse);

					// For internal URLs, add cookie data to the cookie jar
					if (isInternal && crawledPage.HttpWebResponse.ContentType != null
						&& crawledPage.HttpWebResponse.ContentType.IndexOf("html", StringComparison.InvariantCultureIgnoreCase) > -1
						&& this._config.EnableCookies)
					{
						CookieJar.AddCoookies(crawledPage.HttpWebResponse);
					}

					httpResponse.Close();
					httpResponse.Dispose();
				}
			}
			
			return crawledPage;
		}

		/// <summary>
		/// Passes a null WebsiteAuditCrawl, so resource fetches are not tied to an audit crawl, and
		/// the decision always allows downloading.
		/// </summary>
		public CrawledPage MakeResourceRequest(Uri uri, Boolean isInternal = false)
		{
			return MakeRequest(uri, null, (x) => new CrawlDecision { Allow = true }, UriSource.Anchor, null, isInternal);
		}

		public CrawledPage MakeResourceRequest(Uri uri, Func<CrawledPage, CrawlDecision> shouldDownloadContent, Boolean isInternal = false)
		{
			return MakeRequest(uri, null, shouldDownloadContent, UriSource.Anchor, null, isInternal);
		}

		/// <summary>
		/// Adds a five-second margin to the configured request timeout and converts it to
		/// milliseconds, so 30 seconds gives (30 + 5) * 1000 = 35000.
		/// </summary>
		public static Int32 GetCancellationTokenTimeout(IWebsiteAuditorConfiguration config)
		{
			return (config.HttpRequestTimeoutInSeconds + 5) * 1000;
		}

		public void Close() { }
		public void Cancel()
		{
			Close();
		}
	}
}
