/*
 * Checks an image URL against its host's robots rules, then requests the image and turns the
 * response into a SocialImageResult. The result holds the status code, normalised content type,
 * size and, for 200 responses only, dimensions read from the body. Robots rules are fetched once
 * per scheme, host and port and cached as Lazy values, so concurrent callers share one lookup. The
 * image request and the default robots fetch both go through one send delegate with the same
 * credential scope. Exceptions raised during the image request are logged and mapped to
 * NoResponse.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using Serilog;
using Dalrotix.Core.Http;
using Dalrotix.Core.Robots;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Social;

/// <summary>
/// Fetches a social image over HTTP and converts the response into a <see cref="SocialImageResult"/>.
/// </summary>
public sealed class HttpSocialImageFetcher : ISocialImageFetcher
{
	/// <summary>
	/// Expression-bodied, so each read builds a fresh options object with retries off; a caller
	/// changing it cannot affect later requests.
	/// </summary>
	internal static HttpRequestBuilderOptions ImageRequestOptions => new HttpRequestBuilderOptions { MaxRetryAttempts = 0 };

	private readonly IWebsiteAuditorConfiguration _configuration;
	private readonly IWebRequesterConfig _imageConfig;
	private readonly IRobotsDotTextFinder _robotsFinder;
	/// <summary>
	/// Keyed by the authority root, compared case-insensitively; Lazy makes the robots lookup run
	/// once per key even when GetOrAdd races.
	/// </summary>
	private readonly ConcurrentDictionary<string, Lazy<IRobotsDotText?>> _robots = new(StringComparer.OrdinalIgnoreCase);
	private readonly ILogger _logger;

	public HttpSocialImageFetcher(IWebsiteAuditorConfiguration configuration, ILogger logger, IRobotsDotTextFinder? robotsFinder = null)
		: this(configuration, logger, robotsFinder, null)
	{
	}

	/// <summary>
	/// When get is null, requests go through HttpRequester.GetString; otherwise every image and
	/// default robots request uses the supplied delegate.
	/// </summary>
	internal HttpSocialImageFetcher(
		IWebsiteAuditorConfiguration configuration,
		ILogger logger,
		IRobotsDotTextFinder? robotsFinder,
		Func<Uri, IWebRequesterConfig, bool, CrawlCredentialScope, HttpRequestBuilderOptions, HttpRequestHttpWebResponseWrapper>? get)
	{
		_configuration = configuration;
		_imageConfig = new RedirectOverrideRequestConfig(configuration, autoRedirects: true, configuration.HttpRequestMaxAutoRedirects);
		_logger = logger.ForContext<HttpSocialImageFetcher>();
		Scope = CrawlCredentialScope.ForAudit(configuration, logger);

		Func<Uri, IWebRequesterConfig, bool, CrawlCredentialScope, HttpRequestBuilderOptions, HttpRequestHttpWebResponseWrapper> send =
			get ?? ((uri, config, isInternal, scope, options) => HttpRequester.GetString(uri, config, isInternal: isInternal, credentialScope: scope, options: options));

		// Image requests always pass isInternal true, the audit scope and the no-retry options.
		GetImage = (uri, config) => send(uri, config, true, Scope, ImageRequestOptions);

		// The default finder reuses the same send path but passes null options rather than
		// ImageRequestOptions.
		_robotsFinder = robotsFinder ?? new RobotsDotTextFinder(logger)
		{
			Fetch = (uri, config) => send(uri, config, true, Scope, null)
		};
	}

	internal CrawlCredentialScope Scope { get; }

	private Func<Uri, IWebRequesterConfig, HttpRequestHttpWebResponseWrapper> GetImage { get; }

	public SocialImageResult Fetch(Uri imageUri, CancellationToken cancellationToken)
	{
		if (cancellationToken.IsCancellationRequested) return SocialImageResult.NoResponse;

		if (IsDisallowed(imageUri)) return SocialImageResult.NotRequestedDisallowed;

		// Checked again because the robots lookup before it can involve a network fetch.
		if (cancellationToken.IsCancellationRequested) return SocialImageResult.NoResponse;

		try
		{
			var response = GetImage(imageUri, _imageConfig);

			// A status code of zero is treated like an exception: no usable response.
			if (response.Exception != null || response.StatusCode == 0) return SocialImageResult.NoResponse;

			var statusCode = response.StatusCode;
			var bytes = response.Bytes ?? Array.Empty<byte>();

			int? width = null, height = null;

			// Dimensions are read only from a 200 body; other statuses keep width and height null.
			if (statusCode == HttpStatusCode.OK && SocialImageDimensions.TryRead(bytes, out var w, out var h))
			{
				width = w;
				height = h;
			}

			// Size is the body length when bytes exist, else a positive Content-Length, else null:
			// an empty body with Content-Length 5000 gives 5000, with 0 or -1 gives null.
			return new SocialImageResult(
				(int)statusCode,
				false,
				SocialImageChecks.NormaliseContentType(response.ContentType),
				bytes.Length == 0 ? (response.ContentLength > 0 ? (long?)response.ContentLength : null) : bytes.Length,
				width,
				height);
		}
		catch (Exception ex)
		{
			_logger.Warning(ex, "Social image request failed for {Host}", imageUri.Host);
			return SocialImageResult.NoResponse;
		}
	}

	private bool IsDisallowed(Uri imageUri)
	{
		if (!_configuration.RespectRobotsDirectives) return false;

		var root = new Uri(imageUri.GetLeftPart(UriPartial.Authority));
		var robots = _robots.GetOrAdd(root.AbsoluteUri, _ => new Lazy<IRobotsDotText?>(() => FindRobots(root))).Value;

		// A missing or failed robots file counts as allowed; the user agent falls back to "*".
		return robots != null && !robots.IsUrlAllowed(imageUri.AbsoluteUri, _configuration.RobotsDotTextUserAgentString ?? "*", out _);
	}

	private IRobotsDotText? FindRobots(Uri root)
	{
		try
		{
			return _robotsFinder.Find(root, _configuration);
		}
		catch (Exception ex)
		{
			// The null returned here is cached by the Lazy, so a failed lookup is not retried for
			// that host.
			_logger.Warning(ex, "Could not read robots.txt for {Host}", root.Host);
			return null;
		}
	}
}
