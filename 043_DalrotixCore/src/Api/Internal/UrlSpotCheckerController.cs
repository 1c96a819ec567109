/*
 * Exposes POST endpoints for spot checks on a single URL. Each endpoint first parses request.Url
 * with UriHelper.TryCreate and answers with an error result if it fails. Live checks build a new
 * UrlSpotChecker from the base controller's Logger, LicenseClient, settings and License. Page
 * speed, mobile and diff endpoints instead call static UrlSpotChecker members keyed by CheckId,
 * which read the results of an earlier check. A CheckId that UrlSpotChecker reports as unknown, or
 * a null lookup result, is answered with ExpiredCheck so the client runs the check again.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Core.UrlChecker;
using Dalrotix.Core.UrlChecker.Requests;

namespace Dalrotix.Core.Api.Internal;

public class UrlSpotCheckerController : BaseController
{
	/// <summary>
	/// Captured once from the base controller's Settings when the controller is built and passed to
	/// every UrlSpotChecker this controller creates.
	/// </summary>
	private readonly Settings _settings;

	/// <summary>
	/// Expression-bodied, so each access builds a fresh result object rather than sharing one
	/// instance.
	/// </summary>
	private static UrlSpotCheckerResults ExpiredCheck => new()
	{
		Error = "This check has expired; run it again."
	};

	public UrlSpotCheckerController()
	{
		_settings = Settings;
	}

	[HttpPost]
	public IActionResult FetchAndRender([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults{ Error = "Failed to Parse URL" });
		}

		var urlSpotChecker = new UrlSpotChecker(Logger, LicenseClient, _settings, License);
		var results = urlSpotChecker.FetchAndRender(url, request.Settings);

		return Json(results);
	}


	[HttpPost]
	public IActionResult ChromeCrawler([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		var urlSpotChecker = new UrlSpotChecker(Logger, LicenseClient, _settings, License);
		var results = urlSpotChecker.CheckChromeCrawler(url, request.Settings);

		return Json(results);
	}


	[HttpPost]
	public IActionResult HtmlCrawler([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		var urlSpotChecker = new UrlSpotChecker(Logger, LicenseClient, _settings, License);
		var results = urlSpotChecker.CheckHtmlCrawler(url, request.Settings);

		return Json(results);
	}


	[HttpPost]
	public IActionResult ServerSecurity([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		// An unknown CheckId is rejected before any checker is built, so no work starts for a
		// check the server no longer tracks.
		if (UrlSpotChecker.IsUnknownCheck(request.CheckId))
		{
			return Json(ExpiredCheck);
		}

		var urlSpotChecker = new UrlSpotChecker(Logger, LicenseClient, _settings, License);
		var results = urlSpotChecker.CheckServerSecurity(url, request.Settings, request.CheckId);

		return Json(results);
	}


	[HttpPost]
	public IActionResult DesktopPageSpeed([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		// The url is parsed here only as a gate; a null result means no stored result matches this
		// CheckId, which is reported as expired.
		var results = UrlSpotChecker.DesktopPageSpeed(url, request.CheckId);
		if (results != null)
		{
			return Json(results);
		}

		return Json(ExpiredCheck);
	}


	[HttpPost]
	public IActionResult MobilePageSpeed([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		var results = UrlSpotChecker.MobilePageSpeed(url, request.CheckId);
		if (results != null)
		{
			return Json(results);
		}

		return Json(ExpiredCheck);
	}


	[HttpPost]
	public IActionResult MobileFriendlyTest([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		var results = UrlSpotChecker.MobileFriendlyTest(url, request.CheckId);
		if (results != null)
		{
			return Json(results);
		}

		return Json(ExpiredCheck);
	}


	[HttpPost]
	public IActionResult HttpStatus([FromBody] UrlSpotCheckerRequest request)
	{
		// Null url is sent if it failed to parse on client's end to match a valid scheme http or https in the end result of a url apex to www converter
		if (request.Url.IsNullOrEmpty())
		{
			// Replies with the bare number 404, in the same shape as a successful status code,
			// rather than an error object.
			return Json(404);
		}

		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		if (UrlSpotChecker.IsUnknownCheck(request.CheckId))
		{
			return Json(ExpiredCheck);
		}

		var urlSpotChecker = new UrlSpotChecker(Logger, LicenseClient, _settings, License);
		var results = urlSpotChecker.HttpStatusCheck(url, request.Settings, request.CheckId);

		// The CheckId is tested again here to tell a check that became unknown during the call,
		// which gets ExpiredCheck, from any other null result.
		if (results == null)
		{
			// Defaulting to 404 when null to stop the js from making further requests
			return Json(UrlSpotChecker.IsUnknownCheck(request.CheckId) ? ExpiredCheck : 404);
		}

		// Only the numeric status code is sent back, not the full results object.
		return Json(results.StatusCode);
	}


	[HttpPost]
	public string GetDiffTabs([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			// This action returns a plain string, so the parse error text comes back as the raw
			// body rather than as a JSON error object.
			return "Failed to Parse URL";
		}

		return UrlSpotChecker.GetDiffTabs(request.CheckId);
	}


	[HttpPost]
	public IActionResult GetDomDiff([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		// The diff is looked up by CheckId alone; the parsed url is not passed on.
		var html = UrlSpotChecker.GetDomDiff(request.CheckId);
		return HtmlResult(html);
	}


	[HttpPost]
	public IActionResult GetRenderedHtmlDiff([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		var html = UrlSpotChecker.GetRenderedHtmlDiff(request.CheckId);
		return HtmlResult(html);
	}


	[HttpPost]
	public IActionResult GetRenderedTextDiff([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		var html = UrlSpotChecker.GetRenderedTextDiff(request.CheckId);
		return HtmlResult(html);
	}


	[HttpPost]
	public IActionResult GetRenderedContentDiff([FromBody] UrlSpotCheckerRequest request)
	{
		var url = UriHelper.TryCreate(request.Url);
		if (url == null)
		{
			return Json(new UrlSpotCheckerResults { Error = "Failed to Parse URL" });
		}

		var html = UrlSpotChecker.GetRenderedContentDiff(request.CheckId);
		return HtmlResult(html);
	}

	[HttpPost]
	public IActionResult Reset()
	{
		// Does no work and always answers true.
		return Json(true);
	}
}
