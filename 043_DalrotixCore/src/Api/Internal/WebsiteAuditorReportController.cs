/*
 * An internal MVC controller serves audit report data to the UI. Almost every action reads a
 * request model, calls GetWebsiteAuditCrawlAndCreateDatabaseSession to load the crawl and prepare
 * ProcessDatabaseSession, then runs queries against that session and returns JSON or HTML. The
 * hint endpoints share one flow: construct a HintsClient, load its static cache, fetch hints, look
 * up each hint's URL count on a HintStatistics object through reflected property getters keyed by
 * hint id, then put hints with URLs ahead of hints without. Migrate brings a finished crawl up to
 * date and writes changes to both the main and process databases. Other actions stream downloads
 * from allowed roots, build HTML tables and drive PDF generation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Models.Requests;
using Dalrotix.Core.Hints.Queries;
using Dalrotix.Core.Html;
using Dalrotix.Core.IO;
using Dalrotix.Core.PdfReport;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.Seo;
using Dalrotix.Core.SpellCheck;
using Dalrotix.Core.Security.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Content;
using Dalrotix.Core.WebsiteAuditor.Content.Queries;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.Core.WebsiteAuditor.Html;
using Dalrotix.Core.WebsiteAuditor.Html.Queries;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.Core.WebsiteAuditor.LiveView;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.WebsiteAuditor.Performance;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Core.WebsiteAuditor.Indexability.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls.Reporting;
using Dalrotix.Core.WebsiteAuditor.Updates;
using Dalrotix.Core.Wappalyzer.Queries;
using Serilog;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Api.Internal
{
	/// <summary>
	/// Actions that query ProcessDatabaseSession first call
	/// GetWebsiteAuditCrawlAndCreateDatabaseSession and return 404 when it yields null. Queries
	/// therefore always run against the session prepared for the requested crawl.
	/// </summary>
	public class WebsiteAuditorReportController : BaseController
	{
		/// <summary>
		/// Static, so it is shared by every controller instance and survives across requests. It
		/// holds the property-name-to-type dictionary that DynamicConverter builds for UrlResource.
		/// </summary>
		private static IDictionary<string, Type> _urlResourcePropertyNames;

		public WebsiteAuditorReportController()
		{
			// Scopes the logger to the concrete controller type, so every event logged by the
			// actions below carries that context.
			Logger = Logger.ForContext(GetType());

			// Only the first construction builds the dictionary. Later instances reuse the static
			// copy.
			if (_urlResourcePropertyNames == null)
			{
				_urlResourcePropertyNames = DynamicConverter.PropertyTypeDictionary<UrlResource>();
			}
		}

		[HttpGet]
		public IActionResult GetDownload()
		{
			// The outer try covers GetModel as well. A malformed request therefore ends in the
			// same Problem response as a streaming failure, just without a log entry.
			try
			{
				var model = GetModel<ExportRequest>();

				try
				{
					// A null path is rejected before path resolution, which would otherwise have
					// nothing to resolve.
					if (model.Path == null)
					{
						return BadRequest("Path was null");
					}

					// The allowed roots come from the data directories. Only a path that resolves
					// inside one of them goes on, and the resolved full path, not the raw input,
					// is used from here on.
					var roots = DownloadRoots.For(DataDirectories);
					if (!PathSecurity.TryResolveWithinRoots(model.Path, roots, out var full))
					{
						Logger.Warning("Rejected path outside allowed roots: {Path}",
							model.Path);
						// Paths outside the roots get 403 rather than 404, so a caller learns
						// nothing about whether such a file exists.
						return StatusCode(StatusCodes.Status403Forbidden, "Access denied");
					}
					// Existence is checked on the resolved path, after the root check, so probing
					// outside the roots never reaches the file system check.
					if (!System.IO.File.Exists(full))
					{
						Logger.Warning("Download {FilePath} does not exist.", full);
						return NotFound("File not found");
					}
					var extension = Path.GetExtension(full);
					// Even inside an allowed root, only allowlisted extensions are served. The
					// MIME type is then chosen from the same extension.
					if (!ExportFileTypes.AllowedDownloadExtensions.Contains(extension))
					{
						Logger.Warning("Rejected disallowed extension: {Path}", full);
						return BadRequest("File type not allowed");
					}

					// PhysicalFile streams the file from disk instead of loading it into memory in
					// this method.
					return PhysicalFile(full, ExportFileTypes.MimeFor(extension));
				}
				catch (Exception ex)
				{
					// Logs the raw requested path rather than the resolved one, because the
					// failure may happen before resolution succeeded.
					Logger.Error(ex, "Failed to stream download {FilePath}", model.Path);
					return Problem("Error creating saving");
				}
			}
			catch (Exception)
			{
				// Swallow.
			}

			// Reached only when the outer catch swallowed an exception, for example one thrown
			// while binding the request model.
			return Problem("Error creating saving");
		}

		[HttpGet]
		public IActionResult GetRootURL()
		{
			var model = GetModel<WebsiteAuditCrawlRequest>();

			// The crawl lookup both validates the id and prepares ProcessDatabaseSession. The root
			// URL query below depends on that session.
			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId) == null)
			{
				return NotFound();
			}

			var urlResource = ProcessDatabaseSession.Query(new GetRootUrlResourceQuery());
			return Json(DynamicConverter.Convert(urlResource, false));
		}

		[HttpPost]
		public IActionResult Migrate([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
		{
			// Runs before the authorisation check, so a connection it rejects ends with an
			// exception rather than a Forbid result.
			ThrowExceptionIfExternalConnection();

			if (!IsAuthorised())
			{
				// The request is dereferenced here without a null check, unlike the logging in the
				// catch and finally blocks below.
				Logger.Warning(
					"Migrate is not authorised for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
					websiteAuditCrawlRequest.WebsiteAuditCrawlId);

				return Forbid();
			}

			// Declared outside the try so the finally block can read them. Either stays null when
			// the method returns or fails before it is assigned.
			WebsiteAudit audit = null;
			WebsiteAuditCrawl websiteAuditCrawl = null;
			// Times the whole migration, including the early returns, and is reported in the
			// finally block.
			var migrationStopwatch = Stopwatch.StartNew();

			try
			{
				websiteAuditCrawl =
					GetWebsiteAuditCrawlAndCreateDatabaseSession(
						websiteAuditCrawlRequest.WebsiteAuditCrawlId);

				if (websiteAuditCrawl == null)
				{
					// A missing crawl still answers true, so the caller treats the migration as
					// complete.
					Logger.Information("No audit found for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
						websiteAuditCrawlRequest.WebsiteAuditCrawlId);

					// Pretend it worked anyway.
					return Json(true);
				}

				// Only finished crawls are migrated. Any other status is logged as an error but
				// also answers true.
				if (websiteAuditCrawl.Status != WebsiteAuditorStatus.Finished)
				{
					Logger.Error(
						"Unfinished audit migration requested for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
						websiteAuditCrawlRequest.WebsiteAuditCrawlId);

					// Pretend it worked anyway.
					return Json(true);
				}

				/*
				 * Regenerate hint statistics.
				 */

				if (websiteAuditCrawl.HintStatistics.CrawledUrls == 0)
				{
					// Zero crawled URLs triggers a three-stage recovery. First re-read the
					// statistics from the process database; if still zero, regenerate them; if
					// still zero after that, give up and answer false.
					Logger.Information(
						"Zero URLs for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
						websiteAuditCrawlRequest.WebsiteAuditCrawlId);

					websiteAuditCrawl.HintStatistics =
						ProcessDatabaseSession.Query(new GetHintStatisticsQuery());

					if (websiteAuditCrawl.HintStatistics.CrawledUrls == 0)
					{
						// The progress callback only logs each message, and the log-event callback
						// is the empty UpdateProcessLogEvent. Regeneration runs with
						// CancellationToken.None, so it cannot be cancelled from here.
						websiteAuditCrawl.HintStatistics = HintStatisticsClient.Regenerate(
							Logger, MainDatabaseSession, ProcessDatabaseSession,
							websiteAuditCrawl,
							(message, completion, processed, total) =>
							{
								Logger.Information(
									"SendProcessUpdateMessage {Message} for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
									message, websiteAuditCrawlRequest.WebsiteAuditCrawlId);
							},
							UpdateProcessLogEvent, CancellationToken.None);

						if (websiteAuditCrawl.HintStatistics.CrawledUrls == 0)
						{
							Logger.Warning(
								"HintStatisticsClient.Regenerate Zero URLs for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
								websiteAuditCrawlRequest.WebsiteAuditCrawlId);

							// The only path in this method that reports failure with false without
							// an exception having been thrown.
							return Json(false);
						}

						Logger.Information(
							"HintStatisticsClient.Regenerate {CrawledUrls} URLs for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
							websiteAuditCrawl.HintStatistics.CrawledUrls,
							websiteAuditCrawlRequest.WebsiteAuditCrawlId);

						// The regenerated statistics are written to both the main and the process
						// database, so the two copies of the crawl record agree.
						MainDatabaseSession.ExecuteCommand(
							new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));

						ProcessDatabaseSession.ExecuteCommand(
							new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));
					}
				}


				// One stopwatch is reused for each stage: it is restarted after each stage's
				// timing is logged, so each logged figure covers only that stage.
				var stopwatch = Stopwatch.StartNew();
				var websiteAuditCrawlUpdater =
							new WebsiteAuditCrawlUpdater(Logger, MainDatabaseSession,
						ProcessDatabaseSession, websiteAuditCrawl);

				// Runs after the statistics are settled, so the updater receives the crawl with
				// any regenerated statistics attached.
				websiteAuditCrawlUpdater.Update();
				Logger.Information(
					"WebsiteAuditCrawlId {WebsiteAuditCrawlId} WebsiteAuditCrawlUpdater.Update took {ElapsedMs}ms",
					websiteAuditCrawlRequest.WebsiteAuditCrawlId, stopwatch.ElapsedMilliseconds);

				stopwatch.Restart();

				// The null-conditional chain yields null when Settings or GoogleSheetsSettings is
				// missing. A null compared with > 0 is false, so the check is skipped without
				// throwing.
				if (websiteAuditCrawl.Settings?.GoogleSheetsSettings?.GoogleAccountId > 0)
				{
					var googleAccount = MainDatabaseSession.Query(
						new GetGoogleAccountByIdQuery(
							websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId));

					// A linked account that no longer loads, or loads with Id 0, is treated as
					// gone. Its id and Drive folder URL are cleared.
					if (googleAccount == null || googleAccount.Id == 0)
					{
						websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleAccountId = 0;
						websiteAuditCrawl.Settings.GoogleSheetsSettings.GoogleDriveFolderUrl = null;

						// Serialize runs after the settings change and before both update
						// commands, the same order used in UpdateFixedHintMessages.
						websiteAuditCrawl.Serialize();

						MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(
							websiteAuditCrawl, false, false));

						ProcessDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(
							websiteAuditCrawl, false, false));
					}
				}

				Logger.Information(
					"WebsiteAuditCrawlId {WebsiteAuditCrawlId} GoogleSheetsSettings check took {ElapsedMs}ms", 
					websiteAuditCrawlRequest.WebsiteAuditCrawlId, stopwatch.ElapsedMilliseconds);
				
				stopwatch.Restart();

				// Only cloud mode loads the audit. That also supplies the project name logged in
				// the finally block; in other modes the audit stays null.
				if (IsCloud)
				{
					audit = GetWebsiteAuditById(websiteAuditCrawl.WebsiteAuditId);

					if (audit.ApiAccess)
					{
                        // Historical data is built only for audits with ApiAccess set.
                        HistoricalDataFetcher.BuildData(audit);
					}
				}

				Logger.Information(
					"WebsiteAuditCrawlId {WebsiteAuditCrawlId} HistoricalDataFetcher.BuildData took {ElapsedMs}ms",
					websiteAuditCrawlRequest.WebsiteAuditCrawlId, stopwatch.ElapsedMilliseconds);
				
				stopwatch.Restart();

				// This instance fills the cache that FetchHistoricalHintData and
				// GetHistoricalHintData later read through the static
				// HistoricalHintDataCache.GetAll and Get.
				var historicalHintDataCache = new HistoricalHintDataCache(ProcessDatabaseSession);
				historicalHintDataCache.LoadCache(
					websiteAuditCrawlRequest.WebsiteAuditCrawlId, websiteAuditCrawl.VersionMajor,
					websiteAuditCrawl.VersionMinor);

				Logger.Information(
					"WebsiteAuditCrawlId {WebsiteAuditCrawlId} HistoricalHintDataCache.LoadCache took {ElapsedMs}ms",
					websiteAuditCrawlRequest.WebsiteAuditCrawlId, stopwatch.ElapsedMilliseconds);

				stopwatch.Restart();

				// The static hint cache is loaded with the subscription licence type, the same
				// call the hint endpoints make before fetching hints.
				HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession,
					LicenseClientContext.SubscriptionLicense.Type);

				Logger.Information(
					"WebsiteAuditCrawlId {WebsiteAuditCrawlId} HintsClient.LoadCache took {ElapsedMs}ms",
					websiteAuditCrawlRequest.WebsiteAuditCrawlId, stopwatch.ElapsedMilliseconds);

				stopwatch.Restart();

				// The saved query cache is regenerated last, after hint and history caches are in
				// place.
				SavedQueryCache.GenerateSaveQueryCache(ProcessDatabaseSession, false, true);

				Logger.Information(
					"WebsiteAuditCrawlId {WebsiteAuditCrawlId} SavedQueryCache.GenerateSaveQueryCache took {ElapsedMs}ms",
					websiteAuditCrawlRequest.WebsiteAuditCrawlId, stopwatch.ElapsedMilliseconds);
			}
			catch (InvalidOperationException ex) when (ex.Message.StartsWith("Cannot write to audit during archiving", StringComparison.Ordinal))
			{
				// The exception filter matches on an ordinal message prefix. An audit being
				// archived gives a 400 with that message instead of the generic false result. The
				// id is logged as -1 when the request body was null.
				Logger.Warning(ex, "Cannot access audit {WebsiteAuditCrawlId} - archiving in progress", websiteAuditCrawlRequest?.WebsiteAuditCrawlId ?? -1);
				return BadRequest(ex.Message);
			}
			catch (Exception ex)
			{
				// Every other failure is logged and answered with false, so callers see the same
				// result as an empty-statistics failure.
				Logger.Error(ex, "Error migrating audit {WebsiteAuditCrawlId}",
					websiteAuditCrawlRequest?.WebsiteAuditCrawlId ?? -1);

				return Json(false);
			}
			finally
			{
				// The finally block runs on every return path, including the early true and false
				// results, so each migration logs its total time.
				migrationStopwatch.Stop();

				// Uses DateTime.MinValue when the crawl never loaded, so the log template always
				// gets a value.
				var finished = websiteAuditCrawl?.Finished ?? DateTime.MinValue;

				if (IsCloud)
				{
					var auditName = audit?.Name ?? "Unknown";

					Logger.Information(
						"{ProjectName} WebsiteAuditCrawlId {WebsiteAuditCrawlId} [{FinishedData}] Migration for took {ElapsedMs}ms",
						auditName, websiteAuditCrawlRequest?.WebsiteAuditCrawlId ?? -1, finished,
						migrationStopwatch.ElapsedMilliseconds);
				}
				else
				{
					Logger.Information(
						"WebsiteAuditCrawlId {WebsiteAuditCrawlId} [{FinishedData}] Migration for took {ElapsedMs}ms",
						websiteAuditCrawlRequest?.WebsiteAuditCrawlId ?? -1, finished,
						migrationStopwatch.ElapsedMilliseconds);
				}
			}

			// Reached only when every stage finished without returning early or throwing.
			return Json(true);
		}

		/// <summary>
		/// Empty sink handed to HintStatisticsClient.Regenerate, so regeneration log events are
		/// discarded.
		/// </summary>
		private void UpdateProcessLogEvent(string obj)
        {
        }

		[HttpPost]
		public IActionResult UpdateFixedHintMessages(
			[FromBody] WebsiteAuditCrawlFixedHintMessagesRequest request)
		{
			// The request is rejected when the body is null, the id is zero or the message list is
			// null. It throws instead of returning BadRequest, so the status comes from whatever
			// handles unhandled exceptions.
			if (request == null || request.WebsiteAuditCrawlId == 0 ||
				request.FixedHintMessages == null)
			{
				throw new Exception("The request wasn't in the expected format");
			}

			// Passes false as the second argument, as most read endpoints do, while Migrate and
			// GetRootURL use the one-argument form.
			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Replaces the whole fixed-message collection with the request's list rather than
			// merging the two.
			websiteAuditCrawl.FixedHintMessages = request.FixedHintMessages;

			websiteAuditCrawl.Serialize();

			// As in Migrate, the change is serialized first and then saved to both databases so
			// they stay in step.
			MainDatabaseSession.ExecuteCommand(
				new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));

			ProcessDatabaseSession.ExecuteCommand(
				new UpdateWebsiteAuditCrawlCommand(websiteAuditCrawl, false, false));

			return Json(true);
		}

		[HttpGet]
		public IActionResult GetDuplicateResources()
		{
			var model = GetModel<DuplicateResourceRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			// Duplicates are looked up by normalised URL hash together with content type, both
			// taken from the query string model.
			var resources = ProcessDatabaseSession.Query(new GetDuplicateResourcesQuery(
				model.NormalisedUrlHash, model.ContentType));

			return Json(resources);
		}

		[HttpGet]
		public IActionResult GetHtmlSourceCode()
		{
			try
			{
				// Model binding sits inside the try, so a bad request also comes back as the HTML
				// error page rather than an exception.
				var model = GetModel<UrlRequest>();

				var websiteAuditCrawl =
					GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

				if (websiteAuditCrawl == null)
				{
					return NotFound();
				}

				// The URL is found by numeric resource id. A missing resource makes the next line
				// throw, which the catch turns into the error page.
				var urlResource =
					ProcessDatabaseSession.Query(new GetUrlResourceQuery(model.Id));

				// Fetched through UrlHtmlClient from the crawl and the resource URL, not read from
				// the stored raw HTML used by UrlHtml.
				var html = UrlHtmlClient.GetHtml(websiteAuditCrawl, urlResource.Url, Logger);

				if (html.IsNotNullOrEmpty())
				{
					return HtmlResult(html);
				}

				// No HTML gives an empty 200 HTML result rather than a 404.
				return HtmlResult(string.Empty);
			}
			catch (Exception ex)
			{
				// The exception's full text, including the stack trace, is embedded in the
				// returned page.
				return HtmlResult(
					$"<html><body><p>An error occurred whilst trying to fetch this URL's HTML.</p><p>{ex}</p></body></html>");
			}
		}

		[HttpGet]
		public IActionResult GetResponseVsRenderUi()
		{
			try
			{
				// Works from the URL hash rather than the numeric id, for both the resource and
				// its stored raw HTML.
				var model = GetModel<UrlHashRequest>();

				var websiteAuditCrawl =
					GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);

				if (websiteAuditCrawl == null)
				{
					return NotFound();
				}

				var urlResource =
					ProcessDatabaseSession.Query(new GetUrlResourceByHashQuery(model.UrlHash));

				var html = ProcessDatabaseSession.Query(new GetRawUrlHtmlQuery(model.UrlHash));

				// The error div is returned when no record exists or when both the response and
				// rendered HTML are empty. One non-empty side is enough to proceed.
				if (html == null || (string.IsNullOrEmpty(html.RenderedHtml) &&
									 string.IsNullOrEmpty(html.ResponseHtml)))
				{
					return HtmlResult(
						"<div class=\"ui message error\">Failed to fetch Response vs Rendered data.</div>");
				}

				// Decompression must come before the strings reach the diff builder. It uses the
				// crawl's HtmlStorageFormat and the IsCloud flag.
				html.Decompress(Logger, IsCloud, websiteAuditCrawl.HtmlStorageFormat);

				// The crawl URL and each DOM CSS selector setting are copied into a new
				// configuration for the diff builder, so both documents are examined with the
				// crawl's own region selectors.
				var configuration = new WebsiteAuditorConfiguration()
				{
                    Uri = new Uri(websiteAuditCrawl.Url),
					ContentAreaDomCssSelector = websiteAuditCrawl.Settings.ContentAreaDomCssSelector,
					ContentAreaDomNotCssSelector = websiteAuditCrawl.Settings.ContentAreaDomNotCssSelector,
					HeaderDomCssSelector = websiteAuditCrawl.Settings.HeaderDomCssSelector,
					NavigationDomCssSelector = websiteAuditCrawl.Settings.NavigationDomCssSelector,
					FooterDomCssSelector = websiteAuditCrawl.Settings.FooterDomCssSelector,
					AsideDomCssSelector = websiteAuditCrawl.Settings.AsideDomCssSelector,
					BreadcrumbsDomCssSelector = websiteAuditCrawl.Settings.BreadcrumbsDomCssSelector,
				};

				// The page URL comes from the resource, while the configuration's Uri is the
				// crawl's start URL.
				var html_ui = ResponseVsRenderUiBuilder.GetDiffTabs(configuration,
					new Uri(urlResource.Url), html.ResponseHtml, html.RenderedHtml);

				if (html_ui.IsNotNullOrEmpty())
				{
					return HtmlResult(html_ui);
				}

				// An empty diff output gets the same error div as missing HTML.
				return HtmlResult(
					"<div class=\"ui message error\">Failed to fetch Response vs Rendered data.</div>");
			}
			catch (Exception ex)
			{
				return HtmlResult(
					$"<html><body><p>An error occurred whilst trying to fetch this URL's HTML.</p><p>{ex}</p></body></html>");
			}
		}

		[HttpGet]
		public IActionResult LiveView()
		{
			try
			{
				// Everything, including model binding and the crawl lookup, is inside the try. Any
				// failure becomes a LiveViewResults object, not an HTTP error.
				var model = GetModel<UrlRequest>();

				var websiteAuditCrawl =
					GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

				if (websiteAuditCrawl == null)
				{
					return NotFound();
				}

				var urlResource =
					ProcessDatabaseSession.Query(new GetUrlResourceQuery(model.Id));

				// The live view is fetched for the stored URL of the resource found by numeric id.
				var result = LiveViewClient.GetLiveView(websiteAuditCrawl, urlResource.Url);

				return Json(result);
			}
			catch (Exception ex)
			{
				// The exception text is placed in both the response and rendered HTML, so
				// whichever view the client shows displays the error.
				var error = new LiveViewResults()
				{
					HtmlDocument = new HtmlDocument()
					{
						ResponseHtml =
							$"<html><body><p>An error occurred whilst trying to fetch this URL's HTML.</p><p>{ex}</p></body></html>",
						RenderedHtml =
							$"<html><body><p>An error occurred whilst trying to fetch this URL's HTML.</p><p>{ex}</p></body></html>",
					}
				};

				return Json(error);
			}
		}

		[HttpGet]
		public IActionResult AccessibilityView()
		{
			// Model binding, the crawl lookup and the resource query sit outside the try, so their
			// failures propagate. Only an AxeView failure is swallowed.
			var model = GetModel<UrlRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var urlResource =	ProcessDatabaseSession.Query(new GetUrlResourceQuery(model.Id));

			try
			{
				var result = AxeView.GetLiveResults(websiteAuditCrawl, urlResource.Url, Logger);
				return Json(result);
			}
			catch (Exception)
			{
				// Do nothing.
			}

			// A failed accessibility run returns an empty AxeViewResults with a 200 status.
			var error = new AxeViewResults();

			return Json(error);
		}

		[HttpPost]
		public IActionResult UrlHintsQueryResults()
		{
			return NotFound();
		}

		[HttpPost]
		public IActionResult ConvertPdf(
			[FromBody] ConvertPdfRequest request)
		{
			return Json(true);
		}

		[HttpGet]
		public IActionResult FileSaveName()
		{
			var model = GetModel<UrlRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Only the host of the crawl URL is used, so paths and ports do not appear in the
			// name.
			var auditUrl = new Uri(websiteAuditCrawl.Url);

			// Dots in the host become underscores, followed by a 12-digit server-local timestamp
			// of year, month, day, hour and minute. Host "a.b.c" gives "a_b_c_" plus those digits.
			var fileSaveName = auditUrl.Host.Replace(".", "_") + "_" +
							   DateTime.Now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);

			return Json(fileSaveName);
		}

		[HttpGet]
		public IActionResult Url()
		{
			var model = GetModel<UrlRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			// The resource is found by numeric id, then passed to DynamicConverter.Convert like
			// the other URL endpoints.
			var urlResource = ProcessDatabaseSession.Query(new GetUrlResourceQuery(model.Id));

			// The Html property is replaced with a new, empty Html object before conversion, so
			// the JSON carries that empty object instead of the one loaded with the resource.
			urlResource.Html = new Dalrotix.Core.WebsiteAuditor.HtmlData.Html();

			return Json(DynamicConverter.Convert(urlResource, false));
		}

		[HttpPost]
		public IActionResult UrlByPath(
			[FromBody] UrlPathRequest urlRequest)
		{
			// Posts the path in the body. The resource is then looked up by path instead of by id
			// or hash.
			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(urlRequest.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			var urlResource =
				ProcessDatabaseSession.Query(new GetUrlResourceByPathQuery(urlRequest.Path));

			return Json(DynamicConverter.Convert(urlResource, false));
		}

		[HttpGet]
		public IActionResult UrlByHash()
		{
			var model = GetModel<UrlHashRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			// Same conversion as Url and UrlByPath, but keyed by URL hash and without clearing the
			// Html property.
			var urlResource =
				ProcessDatabaseSession.Query(new GetUrlResourceByHashQuery(model.UrlHash));

			return Json(DynamicConverter.Convert(urlResource, false));
		}

		[HttpGet]
		public IActionResult UrlHtml()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var html =
				ProcessDatabaseSession.Query(new GetRawUrlHtmlQuery(model.UrlHash));

            // No record, or both HTML sides empty, gives a 200 with no body, unlike
            // GetResponseVsRenderUi, which returns an error div.
            if (html == null ||
                string.IsNullOrEmpty(html.RenderedHtml) && string.IsNullOrEmpty(html.ResponseHtml))
            {
                return Ok();
            }

			// Decompress.
			html.Decompress(Logger, IsCloud, websiteAuditCrawl.HtmlStorageFormat);

            // The stored record is decompressed first and then wrapped in an HtmlDocument for the
            // response.
            return Ok(new HtmlDocument(html));
		}

		[HttpGet]
		public IActionResult UrlScreenCaptures()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Screen captures are fetched by URL hash and returned as the query gives them.
			var screenCapture = ProcessDatabaseSession.Query(new GetUrlScreenCapturesQuery(
				model.UrlHash));

			return Json(screenCapture);
		}

		[HttpGet]
		public IActionResult UrlSpellingErrors()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Spelling results are fetched by URL hash. The crawl is loaded only to validate the
			// id and prepare the session.
			var spelling = ProcessDatabaseSession.Query(new GetUrlSpellingResultQuery(
				model.UrlHash));

			return Json(spelling);
		}

		[HttpGet]
		public IActionResult UrlApplications()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// The logger is passed into the query, which is built from the URL hash.
			var applications = ProcessDatabaseSession.Query(new FetchUrlApplicationsQuery(model.UrlHash, Logger));

			return Json(applications);
		}

		[HttpGet]
		public IActionResult UrlClickPath()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// The click path query receives the whole crawl along with the URL hash.
			var clickPathUrl = ProcessDatabaseSession.Query(new ClickPathQuery(model.UrlHash, websiteAuditCrawl));

			return Json(clickPathUrl);
		}

		[HttpGet]
		public IActionResult UrlRedirectChain()
		{
			var model = GetModel<UrlHashRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			// The redirect chain is keyed by URL hash and returned as the query gives it.
			var redirectChain = ProcessDatabaseSession.Query(
				new GetUrlRedirectChainQuery(model.UrlHash));

			return Json(redirectChain);
		}

		[HttpGet]
		public IActionResult FetchIncomingCanonicals()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Always asks for page 1 with a page size of 100, so at most the first 100 incoming
			// canonicals come back.
			var canonicalUrls = ProcessDatabaseSession.Query(
				new FetchIncomingCanonicalsQuery(model.UrlHash, 1, 100));

			return Json(canonicalUrls);
		}

		[HttpGet]
		public IActionResult FetchCanonicals()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Same fixed paging as FetchIncomingCanonicals: page 1, 100 per page.
			var canonicalUrls = ProcessDatabaseSession.Query(
				new FetchCanonicalsQuery(model.UrlHash, pageNumber: 1, pageSize: 100));

			return Json(canonicalUrls);
		}

		[HttpGet]
		public IActionResult FetchUrlResourceSitemaps()
		{
			var model = GetModel<UrlHashRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Lists the sitemaps associated with the URL hash.
			var sitemaps = ProcessDatabaseSession.Query(
				new FetchUrlResourceSitemapsQuery(model.UrlHash));

			return Json(sitemaps);
		}

		[HttpGet]
		public IActionResult UrlSearch()
		{
			// Reads raw query string values rather than a bound model.
			var query = Request.GetQueryString("query").ToString();
			var internalParam = Request.GetQueryString("internal");
			// Any non-empty value turns internalOnly on, including "false". Only an absent or
			// empty parameter leaves it off.
			var internalOnly = internalParam != null && StringExtensions.IsNotNullOrEmpty(internalParam);

			// The crawl id is parsed from the query string and reused both for the lookup and
			// inside the path query.
			var id = StringExtensions.ToInt((Request.GetQueryString("websiteAuditCrawlId")));

			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(id, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var items = ProcessDatabaseSession.Query(
				new FetchUrlsByPathQuery(id, internalOnly, query));

			var dynamicModels = new List<object>();

			foreach (var item in items)
			{
				// Each match is reduced to an object with text (the URL) and value (the id),
				// wrapped under results, in the shape a search dropdown reads.
				dynamicModels.Add(new { text = item.Url, value = item.Id });
			}

			var response = new { results = dynamicModels };

			return Json(response);
		}

		[HttpGet]
		public IActionResult GetHint()
		{
			var model = GetModel<HintRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// The static LoadCache must run after the client is constructed and before Get, so the
			// lookup reads the cache for this crawl and licence type. The same order recurs in
			// every hint endpoint.
			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			var hint = hintsClient.Get(model.Name);

			return Json(hint);
		}

		[HttpGet]
		public IActionResult GetHintData()
		{
			var model = GetModel<HintRequest>();

			string name;
			PredicateOperator predicateOperator;

			// A "Not" prefix inverts the filter. "NotFoo" filters field "Foo" with Equal 0, while
			// "Foo" filters with DoesNotEqual 0, i.e. URLs where the count is non-zero.
			if (model.Name.StartsWith("Not", StringComparison.Ordinal))
			{
				var nullableName = model.Name;
				// Strips exactly the three characters of the "Not" prefix.
				name = nullableName.Substring(3, nullableName.Length - 3);
				predicateOperator = PredicateOperator.Equal;
			}
			else
			{
				name = model.Name;
				predicateOperator = PredicateOperator.DoesNotEqual;
			}

			// No crawl lookup is made here. The predicate and columns depend only on the hint
			// name.
			var response = new HintGetResponse();

			response.Predicates.Add(new Predicate()
			{
				Field = name,
				DataType = FieldDataType.Integer,
				PredicateOperator = predicateOperator,
				Value = 0
			});

			// Columns are chosen from UrlResource for the stripped field name.
			response.Columns = DataBuilder.HintColumns<UrlResource>(name);

			return Json(response);
		}

		[HttpGet]
		public IActionResult GetSectionInsights()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			var insights = hintsClient.FetchSectionInsights(model.SectionName);

			// Insights with the most URLs come first. Ties are broken by title in ordinal order.
			var orderedInsights = insights.OrderByDescending(h => h.Urls).ThenBy(h => h.Title, StringComparer.Ordinal).ToList();

			return Json(orderedInsights);
		}

		[HttpGet]
		public IActionResult GetUrlHints()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// The query is given both the crawl and the session, and looks up by the numeric id in
			// the model.
			var sectionHintsResponse = ProcessDatabaseSession.Query(new UrlHintsQuery(model.Id, websiteAuditCrawl, ProcessDatabaseSession));

			return Json(sectionHintsResponse);
		}

		[HttpGet]
		public IActionResult GetSectionHints()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			List<Hint> results;
			// "SEO" and "TOP SEO" are matched exactly and case-sensitively. Any other value, "seo"
			// included, is treated as a section name together with the subsection.
			if ("SEO".Equals(model.SectionName, System.StringComparison.Ordinal))
			{
				results = hintsClient.FetchSeoRelatedHints();
			}
			else if ("TOP SEO".Equals(model.SectionName, System.StringComparison.Ordinal))
			{
				results = hintsClient.FetchTopSeoHints();
			}
			else
			{
				results = hintsClient.FetchSectionHints(model.SectionName, model.SubSectionName);
			}

			// Sort out Accessibility hint icons
			if ("Accessibility".Equals(model.SectionName, System.StringComparison.Ordinal))
			{
				// Accessibility hints are passed through GetAccessibilityHints with the crawl
				// settings, replacing the result list before ordering.
				results = HintsClient.GetAccessibilityHints(results,
										websiteAuditCrawl.Settings);
			}

			var orderedResults = new List<Hint>();

			// Hints with URLs are ordered by importance, then coverage. Hints without URLs follow,
			// ordered by importance, then title. A hint with Urls 3 and Importance 2 therefore
			// precedes one with Urls 0 and Importance 5.
			var hintsWithUrlsOrdered = results.Where(h => h.Urls > 0)
				.OrderByDescending(h => h.Importance)
				.ThenByDescending(h => h.Coverage);

			orderedResults.AddRange(hintsWithUrlsOrdered);

			// Uses Urls == 0 while the group above uses Urls > 0, so a negative count falls in
			// neither group and is left out.
			var hintsWithoutUrlsOrdered = results.Where(h => h.Urls == 0)
				.OrderByDescending(h => h.Importance)
				.ThenBy(h => h.Title, StringComparer.Ordinal);

			orderedResults.AddRange(hintsWithoutUrlsOrdered);

			return Json(orderedResults);
		}

		[HttpGet]
		public IActionResult GetPerformanceHints()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// The section is fixed to "Performance". The request's SectionName is ignored and only
			// its SubSectionName is used.
			var hints = hintsClient.FetchSectionHints("Performance", model.SubSectionName);

			var orderedResults = new List<Hint>();

			// Opportunities with URLs come first, then diagnostics with URLs, each ordered by
			// coverage. Hints with URLs but any other warning type are not included.
			orderedResults.AddRange(hints
				.Where(h => h.Urls > 0 && h.WarningType == HintWarningType.Opportunity)
				.OrderByDescending(h => h.Coverage));

			orderedResults.AddRange(hints
				.Where(h => h.Urls > 0 && h.WarningType == HintWarningType.Diagnostic)
				.OrderByDescending(h => h.Coverage));

			// Hints without URLs come last, by title only, with no importance ordering.
			orderedResults.AddRange(hints.Where(h => h.Urls == 0).OrderBy(h => h.Title, StringComparer.Ordinal));

			return Json(orderedResults);
		}

		[HttpGet]
		public IActionResult GetHtmlTemplateSectionHints()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			List<Hint> hints;

			// Section selection repeats GetSectionHints, including the exact-match "SEO" and "TOP
			// SEO" cases.
			if ("SEO".Equals(model.SectionName, System.StringComparison.Ordinal))
			{
				hints = hintsClient.FetchSeoRelatedHints();
			}
			else if ("TOP SEO".Equals(model.SectionName, System.StringComparison.Ordinal))
			{
				hints = hintsClient.FetchTopSeoHints();
			}
			else
			{
				hints = hintsClient.FetchSectionHints(model.SectionName, model.SubSectionName);
			}

			// Sort out Accessibility hint icons
			if ("Accessibility".Equals(model.SectionName, System.StringComparison.Ordinal))
			{
				hints = HintsClient.GetAccessibilityHints(hints,
										websiteAuditCrawl.Settings);
			}

			var orderedResults = new List<Hint>();
			var urlsNoIndexablesZero = new List<Hint>();
			var noIndexToBodyOrIndexToHeadHints = new List<Hint>();

            // URL counts come from the template selected by TemplateNumber, not from the crawl, so
            // each hint's Urls is overwritten with the template's figure below.
            var hintStatistics =
                ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(model.TemplateNumber))
                    .HintStatistics;

            // The getters are keyed by HintStatistics property name. A hint is counted only when
            // its id matches a property, and the rest are skipped.
            var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			foreach (var hint in hints)
			{
				// The filter is evaluated against the template statistics, not the crawl's.
				if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, hintStatistics, hint))
				{
					continue;
				}

				var id = hint.GetHintId();

				if (hintGetters.TryGetValue(id, out var getter))
				{
					// The getter's result is cast to int, so the matching property must hold an
					// int.
					var urls = (int)getter(hintStatistics);

					// Hints with a zero template count keep the Urls value they arrived with. Only
					// non-zero counts are written onto the hint.
					if (urls == 0)
					{
						urlsNoIndexablesZero.Add(hint);
					}
					else
					{
						hint.Urls = urls;
						noIndexToBodyOrIndexToHeadHints.Add(hint);
					}
				}
			}

			// The list of non-zero template counts goes first, by importance then coverage. The
			// zero-count list follows, by importance then title.
			orderedResults.AddRange(noIndexToBodyOrIndexToHeadHints.OrderByDescending(h => h.Importance).ThenByDescending(h => h.Coverage));

			orderedResults.AddRange(urlsNoIndexablesZero.OrderByDescending(h => h.Importance).ThenBy(h => h.Title, StringComparer.Ordinal));

			return Json(orderedResults);
		}

		[HttpGet]
		public IActionResult GetSectionHintsOrderedByIndexable()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			var hints = hintsClient.FetchSectionHints(model.SectionName, model.SubSectionName);

			var orderedResults = new List<Hint>();

			// Hints with indexable URLs come first, by importance then coverage. Those with none
			// follow, by importance then title. Negative counts fit neither group and are dropped.
			var urlsNoIndexablesZero = hints.Where(h => h.IndexableUrls > 0)
				.OrderByDescending(h => h.Importance)
				.ThenByDescending(h => h.Coverage);

			orderedResults.AddRange(urlsNoIndexablesZero);

			var noIndexToBodyOrIndexToHeadHints = hints.Where(h => h.IndexableUrls == 0)
				.OrderByDescending(h => h.Importance)
				.ThenBy(h => h.Title, StringComparer.Ordinal);

			orderedResults.AddRange(noIndexToBodyOrIndexToHeadHints);

			return Json(orderedResults);
		}

		[HttpGet]
		public IActionResult GetSectionHintsOrderedByNotIndexable()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			var hints = hintsClient.FetchSectionHints(model.SectionName, model.SubSectionName);

			var orderedResults = new List<Hint>();

			// Same split as the indexable variant, but on NotIndexableUrls.
			var urlsNoIndexablesZero = hints.Where(h => h.NotIndexableUrls > 0)
				.OrderByDescending(h => h.Importance)
				.ThenByDescending(h => h.Coverage);

			orderedResults.AddRange(urlsNoIndexablesZero);

			var noIndexToBodyOrIndexToHeadHints = hints.Where(h => h.NotIndexableUrls == 0)
				.OrderByDescending(h => h.Importance)
				.ThenBy(h => h.Title, StringComparer.Ordinal);

			orderedResults.AddRange(noIndexToBodyOrIndexToHeadHints);

			return Json(orderedResults);
		}

		[HttpGet]
		public IActionResult GetAllChangedHints()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Only entries of type Hint are considered.
			var allHints = hintsClient.FetchAllHints(ProcessDatabaseSession).Where(h => h.Type == HintType.Hint);

			var hintStatistics = websiteAuditCrawl.HintStatistics;

			var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			var response = new HintsByImportanceModel();

			foreach (var hint in allHints)
			{
				// Filtered against the crawl's own statistics, which are also the source of the
				// counts below.
				if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint))
				{
					continue;
				}

				var id = hint.GetHintId();

				if (hintGetters.TryGetValue(id, out var getter))
				{
					// Hints whose URL count did not change are skipped before their count is even
					// read, so the response lists only changed hints.
					if (hint.UrlsChange == 0)
					{
						continue;
					}

					// Urls is refreshed from the current statistics, so unchanged entries never
					// reach the response and changed ones carry the live count.
					var urls = (int)getter(hintStatistics);

					hint.Urls = urls;

					if (hint.Title.IsNullOrEmpty())
					{
						// A missing title is replaced with a placeholder carrying the hint id, so
						// the client always has text to show.
						hint.Title = "NO TITLE FOR " + hint.Id;
					}

					response.Hints.Add(hint);
				}
			}

			// Changed hints are ordered by importance, then coverage, in one flat list.
			response.Hints = response.Hints.OrderByDescending(h => h.Importance)
				.ThenByDescending(h => h.Coverage).ToList();

			return Json(response);
		}

		[HttpGet]
		public IActionResult GetAllHints()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// UrlsWithImagesWithoutAltText is let through even if its type is not Hint. Its
			// visibility is then decided by the On Page check further down.
			var allHints = hintsClient.FetchAllHints(ProcessDatabaseSession).Where(h => h.Type == HintType.Hint || string.Equals(h.Id,"UrlsWithImagesWithoutAltText",StringComparison.Ordinal));

			HintStatistics hintStatistics = null;

			// A TemplateNumber of 0 means the whole crawl. Any other value reads counts from that
			// template's statistics.
			var isTemplateQuery = model.TemplateNumber != 0;

			if (isTemplateQuery)
			{
				var websiteTemplate =
					ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(model.TemplateNumber));
				hintStatistics = websiteTemplate.HintStatistics;
			}
			else
			{
				hintStatistics = websiteAuditCrawl.HintStatistics;
			}

			var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			// Ordinal keys, so section names must match exactly, including case. The final order
			// is set by Triggered below, and ties keep the dictionary's enumeration order.
			var sections = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

			// Both "Crawl Report" and "Crawl" get buckets. At the end the "Crawl Report" list is
			// published under the name "Crawl", replacing the list built for "Crawl" itself.
			sections.Add("Crawl Report", new List<Hint>());
			sections.Add("Crawl", new List<Hint>());
			sections.Add("Internal URLs", new List<Hint>());
			sections.Add("Redirects", new List<Hint>());
			sections.Add("Resources", new List<Hint>());
			sections.Add("Indexability", new List<Hint>());
			sections.Add("Links", new List<Hint>());
			sections.Add("On Page", new List<Hint>());
			sections.Add("Duplicate Content", new List<Hint>());
			sections.Add("Social", new List<Hint>());
			// A Rendered bucket exists only for browser crawls, so rendered hints from other
			// crawls find no bucket unless their subsection matches one.
			if (websiteAuditCrawl.Settings.CrawlerType == CrawlerType.Browser)
			{
				sections.Add("Rendered", new List<Hint>());
			}
			sections.Add("Security", new List<Hint>());
			// Crawls with major version below 5 use the Page Speed and Front-end sections. Later
			// ones use Performance instead. Mobile Friendly exists in both.
			if (websiteAuditCrawl.VersionMajor < 5)
			{
				sections.Add("Page Speed", new List<Hint>());
				sections.Add("Mobile Friendly", new List<Hint>());
				sections.Add("Front-end", new List<Hint>());
			}
			else
			{
				sections.Add("Performance", new List<Hint>());
				sections.Add("Mobile Friendly", new List<Hint>());
			}

			sections.Add("Accessibility", new List<Hint>());
			sections.Add("XML Sitemaps", new List<Hint>());
			sections.Add("International", new List<Hint>());
			sections.Add("Organic Search Traffic", new List<Hint>());
			sections.Add("AMP", new List<Hint>());
			sections.Add("External URLs", new List<Hint>());

			foreach (var hint in allHints)
			{
				List<Hint> hints = null;

				// The hint's section is tried first, then its subsection. A hint matching neither
				// bucket is dropped.
				if (sections.TryGetValue(hint.Section, out var masterHintList))
				{
					hints = masterHintList;
				}
				else if (hint.SubSection.IsNotNullOrEmpty() && sections.TryGetValue(hint.SubSection, out var masterSubHintList))
				{
					hints = masterSubHintList;
				}

				// The inclusion check uses the same statistics as the counts: the template's in
				// template mode, otherwise the crawl's.
				if (hints != null && HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, hintStatistics, hint))
				{
					var id = hint.GetHintId();

					if (hintGetters.TryGetValue(id, out var getter))
					{
						var urls = (int)getter(hintStatistics);

						// Hints with a zero count are dropped here, so they never reach the passed
						// group built later.
						if (urls == 0)
						{
							continue;
						}

						hint.Urls = urls;

						var isOnPage = string.Equals(hint.Section, "On Page", StringComparison.Ordinal);
						var isUrlsWithImagesWithoutAltText = string.Equals(hint.Id, "UrlsWithImagesWithoutAltText", StringComparison.Ordinal);
						var isImagesMissingAltText = string.Equals(hint.Id, "ImagesMissingAltText", StringComparison.Ordinal);

						// Only one of the two alt-text hints survives in On Page. Crawl view keeps
						// ImagesMissingAltText and drops UrlsWithImagesWithoutAltText; template
						// view does the reverse.
						if (isOnPage && ((isUrlsWithImagesWithoutAltText && !isTemplateQuery) || (isImagesMissingAltText && isTemplateQuery)))
						{
							continue;
						}

						if (hint.Title.IsNullOrEmpty())
						{
							hint.Title = "NO TITLE FOR " + hint.Id;
						}

						hints.Add(hint);
					}
				}
			}

			// The "Crawl Report" list replaces the "Crawl" list, and its own key is removed, so
			// the client sees a single "Crawl" section.
			sections["Crawl"] = sections["Crawl Report"];
			sections.Remove("Crawl Report");

			var responses = new List<SectionHint>();

			foreach (var section in sections)
			{
				// Empty sections are omitted. This also guarantees the first element read for the
				// section URL exists.
				if (section.Value.Count == 0)
				{
					continue;
				}

				var triggeredHints = section.Value.Where(h => h.Urls > 0)
					.OrderByDescending(h => h.Importance)
					.ThenByDescending(h => h.Coverage).ToList();

				var passedHints = section.Value.Where(h => h.Urls == 0)
					.OrderByDescending(h => h.Importance)
					.ThenBy(h => h.Title, StringComparer.Ordinal).ToList();

				var sectionHint = new SectionHint()
				{
					Name = section.Key,
					Url = section.Value[0].SectionUrl,
					Hints = new List<Hint>(),
					Triggered = triggeredHints.Count,
					Passes = passedHints.Count
				};

				sectionHint.Hints.AddRange(triggeredHints);
				sectionHint.Hints.AddRange(passedHints);

				// The section shows indexable figures if any of its hints does.
				sectionHint.ShowIndexable = sectionHint.Hints.Any(h => h.ShowIndexable);

				responses.Add(sectionHint);

				// Scores are skipped when the crawl's statistics are null. In template mode the
				// scores below are still read from the template statistics held in hintStatistics.
				if (websiteAuditCrawl.HintStatistics == null)
				{
					continue;
				}

				// Sections without a case, such as Crawl, Resources and External URLs, get no
				// score.
				switch (section.Key)
				{
					case "Accessibility":
						sectionHint.AddScore(hintStatistics.AccessibilityScoreResults);
						break;
					case "Rendered":
						sectionHint.AddScore(hintStatistics.RenderedScoreResults);
						break;
					case "AMP":
						sectionHint.AddScore(hintStatistics.AmpScoreResults);
						break;
					case "Duplicate Content":
						sectionHint.AddScore(hintStatistics.DuplicateContentScoreResults);
						break;
					case "Social":
						sectionHint.AddScore(hintStatistics.SocialScoreResults);
						break;
					// The when guards tie each speed-related score to the section layout chosen
					// above. Version 5 and later read PageSpeedScoreResults under the Performance
					// name.
					case "Front-end" when websiteAuditCrawl.VersionMajor < 5:
						sectionHint.AddScore(hintStatistics.FrontendScoreResults);
						break;
					case "Indexability":
						sectionHint.AddScore(hintStatistics.IndexabilityScoreResults);
						break;
					case "Internal URLs":
						sectionHint.AddScore(hintStatistics.InternalUrlsScoreResults);
						break;
					case "International":
						sectionHint.AddScore(hintStatistics.InternationalScoreResults);
						break;
					case "Links":
						sectionHint.AddScore(hintStatistics.LinksScoreResults);
						break;
					case "Mobile Friendly":
						sectionHint.AddScore(hintStatistics.MobileFriendlyScoreResults);
						break;
					case "On Page":
						sectionHint.AddScore(hintStatistics.OnPageScoreResults);
						break;
					case "Page Speed" when websiteAuditCrawl.VersionMajor < 5:
						sectionHint.AddScore(hintStatistics.PageSpeedScoreResults);
						break;
					case "Performance" when websiteAuditCrawl.VersionMajor > 4:
						sectionHint.AddScore(hintStatistics.PageSpeedScoreResults);
						break;
					case "Redirects":
						sectionHint.AddScore(hintStatistics.RedirectsScoreResults);
						break;
					case "Security":
						sectionHint.AddScore(hintStatistics.SecurityScoreResults);
						break;
					case "Organic Search Traffic":
						sectionHint.AddScore(hintStatistics.TrafficScoreResults);
						break;
					case "XML Sitemaps":
						sectionHint.AddScore(hintStatistics.XmlSitemapsScoreResults);
						break;
				}
			}

			// Sections with the most triggered hints come first.
			var orderedResponses = responses.ToList()
				.OrderByDescending(s => s.Triggered);

			var response = new SectionHintsResponse();

			response.SectionHints = orderedResponses.ToList();

			return Json(response);
		}

		[HttpGet]
		public IActionResult GetAllHintsByImportance()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintStatistics = websiteAuditCrawl.HintStatistics;

			// Null statistics give 400 before any hint work is done, since every count below is
			// read from them.
			if (hintStatistics == null)
			{
				return BadRequest();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Materialised once, so the hint query runs a single time before the loop.
			var allHints = hintsClient.FetchAllHints(ProcessDatabaseSession).Where(h => h.Type == HintType.Hint).ToArray();

			var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			var response = new HintsByImportanceModel();

			// Same counting as GetAllHints, but in one flat list without sections. Zero-count
			// hints are left out.
			foreach (var hint in allHints)
			{
				if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint))
				{
					continue;
				}

				var id = hint.GetHintId();

				if (hintGetters.TryGetValue(id, out var getter))
				{
					var urls = (int)getter(hintStatistics);

					if (urls == 0)
					{
						continue;
					}

					hint.Urls = urls;

					if (hint.Title.IsNullOrEmpty())
					{
						hint.Title = "NO TITLE FOR " + hint.Id;
					}

					response.Hints.Add(hint);
				}
			}

			// Ordered by importance, then coverage.
			response.Hints = response.Hints.OrderByDescending(h => h.Importance)
				.ThenByDescending(h => h.Coverage).ToList();

			return Json(response);
		}

		[HttpGet]
		public IActionResult GetHtmlTemplateHintsByImportance()
		{
			var model = GetModel<Core.HtmlTemplates.Models.HtmlTemplateRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Because && binds tighter than ||, this keeps Hint-type entries other than
			// ImagesMissingAltText, plus UrlsWithImagesWithoutAltText whatever its type. Templates
			// therefore show the per-URL alt-text hint in place of the image-level one.
			var allHints = hintsClient.FetchAllHints(ProcessDatabaseSession).Where(h => h.Type == HintType.Hint && !string.Equals(h.Id,"ImagesMissingAltText",StringComparison.Ordinal) || string.Equals(h.Id,"UrlsWithImagesWithoutAltText",StringComparison.Ordinal));

			HintStatistics hintStatistics;

			var websiteTemplate =
				ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(model.TemplateNumber));
			// Counts come from the requested template only, never from the crawl statistics.
			hintStatistics = websiteTemplate.HintStatistics;

			var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			var response = new HintsByImportanceModel();

			foreach (var hint in allHints)
			{
				// The isHtmlTemplate flag is passed so the inclusion rules for templates apply.
				if (!HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, hintStatistics, hint, isHtmlTemplate: true))
				{
					continue;
				}

				var id = hint.GetHintId();

				if (hintGetters.TryGetValue(id, out var getter))
				{
					var urls = (int)getter(hintStatistics);

					if (urls == 0)
					{
						continue;
					}

					hint.Urls = urls;

                    if (hint.Title.IsNullOrEmpty())
                    {
                        hint.Title = "NO TITLE FOR " + hint.Id;
                    }

					response.Hints.Add(hint);
				}
			}

			// Same ordering as the crawl-wide version: importance, then coverage.
			response.Hints = response.Hints.OrderByDescending(h => h.Importance)
				.ThenByDescending(h => h.Coverage).ToList();

			return Json(response);
		}

		[HttpGet]
		public IActionResult GetAllHintsWithPasses()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Sorting by title first means hints within a bucket start in title order. Later sorts
			// refine that.
			var allHints = hintsClient
				.FetchAllHints(ProcessDatabaseSession)
				.Where(h => h.Type == HintType.Hint).OrderBy(h => h.Title, StringComparer.Ordinal).ToList();

			var hintStatistics = websiteAuditCrawl.HintStatistics;

			var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			// The bucket list matches GetAllHints except that no Rendered bucket is created,
			// whatever the crawler type.
			var sections = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

			sections.Add("Crawl Report", new List<Hint>());
			sections.Add("Crawl", new List<Hint>());
			sections.Add("Internal URLs", new List<Hint>());
			sections.Add("Redirects", new List<Hint>());
			sections.Add("Resources", new List<Hint>());
			sections.Add("Indexability", new List<Hint>());
			sections.Add("Links", new List<Hint>());
			sections.Add("On Page", new List<Hint>());
			sections.Add("Duplicate Content", new List<Hint>());
			sections.Add("Social", new List<Hint>());
			sections.Add("Security", new List<Hint>());
			if (websiteAuditCrawl.VersionMajor < 5)
			{
				sections.Add("Page Speed", new List<Hint>());
				sections.Add("Mobile Friendly", new List<Hint>());
				sections.Add("Front-end", new List<Hint>());
			}
			else
			{
				sections.Add("Performance", new List<Hint>());
				sections.Add("Mobile Friendly", new List<Hint>());
			}

			sections.Add("Accessibility", new List<Hint>());
			sections.Add("XML Sitemaps", new List<Hint>());
			sections.Add("International", new List<Hint>());
			sections.Add("Organic Search Traffic", new List<Hint>());
			sections.Add("AMP", new List<Hint>());
			sections.Add("External URLs", new List<Hint>());

			foreach (var hint in allHints)
			{
				List<Hint> hints = null;

				if (sections.TryGetValue(hint.Section, out var masterHintList))
				{
					hints = masterHintList;
				}
				else if (hint.SubSection.IsNotNullOrEmpty() && sections.TryGetValue(hint.SubSection, out var masterSubHintList))
				{
					hints = masterSubHintList;
				}

				// Unlike GetAllHints, no count is looked up. A hint only needs a matching
				// statistics property, and keeps the Urls value HintsClient gave it, so zero-URL
				// passes are kept.
				if (hints != null && HintsClient.CanIncludeHint(websiteAuditCrawl.Settings, websiteAuditCrawl.HintStatistics, hint))
				{
					var id = hint.GetHintId();

					if (hintGetters.ContainsKey(id))
					{
						hints.Add(hint);
					}
				}
			}

			// Same renaming as GetAllHints: the "Crawl Report" list is published as "Crawl".
			sections["Crawl"] = sections["Crawl Report"];
			sections.Remove("Crawl Report");

			var response = new SectionHintsResponse();

			foreach (var section in sections)
			{
				if (section.Value.Count == 0)
				{
					continue;
				}

				// A hint with zero URLs counts as a pass, one with any positive number as
				// triggered.
				var passes = section.Value.Count(h => h.Urls == 0);
				var triggers = section.Value.Count(h => h.Urls > 0);

				var sectionHint = new SectionHint()
				{
					Name = section.Key,
					Url = section.Value[0].SectionUrl,
					Hints = section.Value.OrderByDescending(h => h.Urls)
						.ThenBy(h => h.Title, StringComparer.Ordinal).ToList(),
					Triggered = triggers,
					Passes = passes
				};

				sectionHint.ShowIndexable = sectionHint.Hints.Any(h => h.ShowIndexable);

				response.SectionHints.Add(sectionHint);
			}

			// Unlike GetAllHints, sections are ordered alphabetically by name, not by triggered
			// count.
			response.SectionHints = response.SectionHints.OrderBy(s => s.Name, System.StringComparer.Ordinal)
				.ToList();

			return Json(response);
		}

		[HttpGet]
		public IActionResult GetNestedSectionHints()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Only hints of type Hint in the requested section are kept. They are then grouped by
			// subsection below.
			var allHints = hintsClient.FetchAllHints(ProcessDatabaseSession)
				.Where(h => h.Type == HintType.Hint && string.Equals(h.Section, model.SectionName, System.StringComparison.Ordinal));

			// If the site is an HTML crawl, then no point in reporting the ones that only run in Chrome
			if (websiteAuditCrawl.Settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.Bot)
			{
				// Chrome-only hints are removed for bot crawls.
				allHints = allHints.Where(h => !h.ChromeOnly);
			}

			var hintStatistics = websiteAuditCrawl.HintStatistics;

			var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			var sections = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

			foreach (var hint in allHints)
			{
				List<Hint> hints = null;

				// A bucket is created on demand for each subsection seen, so subsections come from
				// the hints themselves rather than a fixed list.
				if (!sections.ContainsKey(hint.SubSection))
				{
					sections.Add(hint.SubSection, new List<Hint>());
				}

				hints = sections[hint.SubSection];

				var id = hint.GetHintId();

				// A hint needs a matching HintStatistics property to be listed. Its Urls value is
				// used as HintsClient supplied it.
				if (hintGetters.ContainsKey(id))
				{
					hints.Add(hint);
				}
			}

			var response = new SectionHintsResponse();

			foreach (var section in sections)
			{
				if (section.Value.Count == 0)
				{
					continue;
				}

				// The first list holds hints with URLs and feeds Triggered. The second holds
				// zero-URL hints and feeds Passes. They are added to Hints in that order.
				var passes = section.Value.Where(h => h.Urls > 0)
						.OrderByDescending(h => h.Importance)
						.ThenByDescending(h => h.Coverage).ToList();

				var triggers = section.Value.Where(h => h.Urls == 0)
					.OrderByDescending(h => h.Importance)
					.ThenBy(h => h.Title, StringComparer.Ordinal).ToList();

				var sectionHint = new SectionHint()
				{
					Name = section.Key,
					Url = section.Value[0].SectionUrl,
					Hints = new List<Hint>(),
					Triggered = passes.Count,
					Passes = triggers.Count
				};

				sectionHint.Hints.AddRange(passes);
				sectionHint.Hints.AddRange(triggers);

				sectionHint.ShowIndexable = sectionHint.Hints.Any(h => h.ShowIndexable);

				response.SectionHints.Add(sectionHint);
				// Section totals are summed into the response, so the client gets overall
				// triggered and pass counts as well.
				response.Triggered += sectionHint.Triggered;
				response.Passes += sectionHint.Passes;
			}

			// Subsections with the most triggered hints come first, with ties broken by name.
			response.SectionHints = response.SectionHints
				.OrderByDescending(s => s.Triggered)
				.ThenBy(s => s.Name, StringComparer.Ordinal)
				.ToList();

			return Json(response);
		}

		[HttpGet]
		public IActionResult FetchSavedHtmlTemplateQueries()
		{
			var model = GetModel<WebsiteAuditCrawlRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			// Template saved queries are built by a builder that reads the process session for the
			// crawl id.
			var savedQueryBuilder = new HtmlTemplateSavedQueryBuilder(ProcessDatabaseSession, Logger);
			var saveQueries = savedQueryBuilder.GetSavedQueries(model.WebsiteAuditCrawlId);

			return Json(saveQueries);
		}

		[HttpGet]
		public IActionResult FetchSavedQueries()
		{
			var model = GetModel<WebsiteAuditCrawlRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			var saveQueries = ProcessDatabaseSession.GetAllSaveQueries();

			// The queries are serialized to a JSON string and then passed to Json. The response
			// body is therefore a JSON string literal that holds JSON, which the client has to
			// parse twice.
			var data = JsonHelper.Serialize(saveQueries);

			return Json(data);
		}

		[HttpGet]
		public IActionResult FetchHistoricalHintData()
		{
			var model = GetModel<HintRequest>();

			try
			{
				var websiteAuditCrawl =
					GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

				if (websiteAuditCrawl == null)
				{
					return NotFound();
				}

				// Reads the static cache first. Only on a miss is it loaded for this crawl's major
				// and minor version, then read again.
				var data = HistoricalHintDataCache.GetAll(model.WebsiteAuditCrawlId);

				if (data == null)
				{
					var historicalHintDataCache = new HistoricalHintDataCache(ProcessDatabaseSession);
					historicalHintDataCache.LoadCache(model.WebsiteAuditCrawlId,
						websiteAuditCrawl.VersionMajor, websiteAuditCrawl.VersionMinor);

					data = HistoricalHintDataCache.GetAll(model.WebsiteAuditCrawlId);
				}

				// Data still missing after loading, or any exception, ends in a 400 with no body.
				if (data != null)
				{
					return new JsonResult(data);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error Fetching Historical Hint Data {WebsiteAuditCrawlId}",
					model.WebsiteAuditCrawlId);
			}

			return BadRequest();
		}

		[HttpGet]
		public IActionResult GetHistoricalHintData()
		{
			var model = GetModel<HintRequest>();

			// Reads the static cache only and never loads it. It relies on Migrate or
			// FetchHistoricalHintData having filled it for this crawl.
			var data = HistoricalHintDataCache.Get(model.WebsiteAuditCrawlId, model.Name);

			for (var i = 0; i < data.Categories.Count; i++)
			{
				// Each category is parsed with the invariant culture and rewritten as full month
				// name, two-digit day, year and 12-hour time with AM/PM.
				var category = DateTime.Parse(data.Categories[i], CultureInfo.InvariantCulture);
				data.Categories[i] =
					category.ToString("MMMM dd, yyyy h:mm tt", CultureInfo.InvariantCulture);
			}

			return Json(data);
		}

		[HttpGet]
		public IActionResult GetHintStatistics()
		{
			var model = GetModel<WebsiteAuditCrawlRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// Returns the statistics stored on the crawl record as they are. No regeneration is
			// attempted here, unlike Migrate.
			return Json(websiteAuditCrawl.HintStatistics);
		}

		[HttpGet]
		public IActionResult FetchDuplicateContentStatistics()
		{
			// Delegates to the base helper, which takes only the query object.
			return GetWebsiteAuditCrawlRequestQueryAsync(
				new FetchDuplicateStatisticsQuery());
		}

		[HttpPost]
		public IActionResult FetchStatusStatistics()
		{
			// Bound with GetModel although the action is POST. The query is then built from the
			// crawl id with a null second argument.
			var request = GetModel<PredicateRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			var fetchStatusStaticsQuery =
				new FetchStatusStaticsQuery(request.WebsiteAuditCrawlId, null);

			var statistics = ProcessDatabaseSession.Query(fetchStatusStaticsQuery);

			return Json(statistics);
		}

		[HttpGet]
		public IActionResult FetchWordCountStatistics()
		{
			return GetWebsiteAuditCrawlRequestQueryAsync(
				new WordCountStatisticCountsQuery());
		}

		[HttpGet]
		public IActionResult GetSectionHintsTable()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Hints with the most URLs come first, then the largest change, then by title.
			var hints = hintsClient
				.FetchSectionHints(model.SectionName, model.SubSectionName)
				.OrderByDescending(h => h.Urls)
				.ThenByDescending(h => h.UrlsChange)
				.ThenBy(h => h.Title, StringComparer.Ordinal);

			var output = new StringBuilder();

			// The Change and Trend columns appear only when previous statistics exist. The same
			// flag goes to AddHint, so each row has as many cells as the header.
			var hasPreviousHintStatistics = websiteAuditCrawl.PreviousHintStatistics != null;

			output.Append("<table class=\"ui celled table very compact\">");

			output.Append("    <thead>");
			output.Append("    <tr>");
			output.Append("        <th style=\"width: 90px;\"></th>");
			output.Append("        <th style=\"width: 70px;\">URLs</th>");

			if (hasPreviousHintStatistics)
			{
				output.Append("        <th style=\"width: 80px;\">Change</th>");
				output.Append("        <th style=\"width: 100px;\">Trend</th>");
			}

			output.Append("        <th>Name</th>");

			output.Append("    </tr>");
			output.Append("    </thead>");
			output.Append("    <tbody>");

			foreach (var hint in hints)
			{
				var id = hint.GetHintId();

				// Passes the hint's overall URL counts, current and previous.
				AddHint(output, hint, hasPreviousHintStatistics, id, hint.Urls, hint.PreviousUrls);
			}

			output.Append("    </tbody>");
			output.Append("</table>");

			return HtmlResult(output.ToString());
		}

		[HttpGet]
		public IActionResult GetNestedSectionHintsTable()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Gathering and grouping repeat GetNestedSectionHints. Only the ordering and output
			// format differ.
			var allHints = hintsClient.FetchAllHints(ProcessDatabaseSession).Where(h => h.Type == HintType.Hint && string.Equals(h.Section, model.SectionName, System.StringComparison.Ordinal));

			// If the site is an HTML crawl, then no point in reporting the ones that only run in Chrome
			if (websiteAuditCrawl.Settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.Bot)
			{
				allHints = allHints.Where(h => !h.ChromeOnly);
			}

			var hintStatistics = websiteAuditCrawl.HintStatistics;

			var hintGetters = FastReflection.GetAllPropertyGetters<HintStatistics>();

			var sections = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

			foreach (var hint in allHints)
			{
				List<Hint> hints = null;

				if (!sections.ContainsKey(hint.SubSection))
				{
					sections.Add(hint.SubSection, new List<Hint>());
				}

				hints = sections[hint.SubSection];

				var id = hint.GetHintId();

				if (hintGetters.ContainsKey(id))
				{
					hints.Add(hint);
				}
			}

			var response = new SectionHintsResponse();

			foreach (var section in sections)
			{
				if (section.Value.Count == 0)
				{
					continue;
				}

				var passes = section.Value.Count(h => h.Urls == 0);
				var triggers = section.Value.Count(h => h.Urls > 0);

				var sectionHint = new SectionHint()
				{
					Name = section.Key,
					Url = section.Value[0].SectionUrl,
					Hints = section.Value.OrderByDescending(h => h.Urls)
						.ThenBy(h => h.Title, StringComparer.Ordinal).ToList(),
					Triggered = triggers,
					Passes = passes
				};

				sectionHint.ShowIndexable = sectionHint.Hints.Any(h => h.ShowIndexable);

				response.SectionHints.Add(sectionHint);
				response.Triggered += sectionHint.Triggered;
				response.Passes += sectionHint.Passes;
			}

			// Subsection tables are rendered alphabetically by name.
			response.SectionHints = response.SectionHints.OrderBy(s => s.Name, System.StringComparer.Ordinal).ToList();


			var hasPreviousHintStatistics = websiteAuditCrawl.PreviousHintStatistics != null;

			var output = new StringBuilder();

			// One table per subsection, each with its own header and the same optional Change and
			// Trend columns.
			output.Append("<div class=\"hints\">");

			foreach (var sectionHint in response.SectionHints)
			{
				output.Append("<table class=\"ui celled table very compact\">");

				// The subsection name spans the header row above the column titles.
				output.Append(
					$"<thead><tr><th colspan=\"5\">{sectionHint.Name}</th></tr>");

				output.Append("<tr>" +
							  "<th style=\"width: 90px;\"></th>" +
							  "<th style=\"width: 70px;\">URLs</th>");

				if (hasPreviousHintStatistics)
				{
					output.Append("<th style=\"width: 80px;\">Change</th>" +
								  "<th style=\"width: 100px;\">Trend</th>");
				}

				output.Append("<th>Name</th></tr></thead><tbody>");

				foreach (var hint in sectionHint.Hints)
				{
					var id = hint.GetHintId();

					AddHint(output, hint, hasPreviousHintStatistics, id, hint.Urls,
						hint.PreviousUrls);
				}

				output.Append("</tbody></table>");
			}

			output.Append("</div>");

			return HtmlResult(output.ToString());
		}

		/// <summary>
		/// Appends one table row: a status label, the URL count, optional Change and Trend cells,
		/// then the title. Callers choose which counts to pass, so the same row can show all,
		/// indexable or non-indexable figures.
		/// </summary>
		private static void AddHint(StringBuilder html, Hint hint, bool hasPreviousHintStatistics,
			string hintId, int currentUrls, int previousUrls)
		{
			html.Append("<tr>" +
						"<td style=\"width: 90px;\">");

			// Zero gives Pass. A positive count gives Issue or Advisory by warning type. Any other
			// warning type, or a negative count, leaves the label cell empty.
			if (currentUrls == 0)
			{
				html.Append("<span class=\"ui horizontal label green hint-label\">Pass</span>");
			}
			else if (currentUrls > 0 && hint.WarningType == HintWarningType.Issue)
			{
				html.Append("<span class=\"ui horizontal label red hint-label\">Issue</span>");
			}
			else if (currentUrls > 0 && hint.WarningType == HintWarningType.Advisory)
			{
				html.Append("<span class=\"ui horizontal label blue hint-label\">Advisory</span>");
			}

			html.Append("</td>");

			html.Append(CultureInfo.InvariantCulture, $"<td style=\"width: 70px;\">{currentUrls}</td>");

			if (hasPreviousHintStatistics)
			{
				html.Append("<td style=\"width: 80px;\">");

				// The change cell shows the difference. Current 12 against previous 9 gives "▲ 3"
				// with the negative class; current 5 against previous 8 gives "▼ -3" with the
				// positive class, since the raw difference is printed.
				if (currentUrls == previousUrls)
				{
					html.Append("<span style=\"font-weight:400;\">No Change</span>");
				}
				else if (currentUrls - previousUrls > 0)
				{
					html.Append(CultureInfo.InvariantCulture,
						$"<span class=\"negative\">▲ {currentUrls - previousUrls}</span>");
				}
				else if (currentUrls - previousUrls < 0)
				{
					html.Append(CultureInfo.InvariantCulture,
						$"<span class=\"positive\">▼ {currentUrls - previousUrls}</span>");
				}

				html.Append("</td>");

				// The Trend cell is always written empty, keeping the row aligned with its header.
				html.Append("<td style=\"width: 100px;\"></td>");
			}

			html.Append($"<td>{hint.Title}</td>");

			html.Append("</tr>");
		}

		[HttpGet]
		public IActionResult GetSectionHintsOrderedByIndexableTable()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Ordered by indexable URLs, then by the change in indexable URLs, then by title.
			var hints = hintsClient
				.FetchSectionHints(model.SectionName, model.SubSectionName)
				.OrderByDescending(h => h.IndexableUrls)
				.ThenByDescending(h => h.IndexableUrlsChange)
				.ThenBy(h => h.Title, StringComparer.Ordinal);

			var output = new StringBuilder();

			var hasPreviousHintStatistics = websiteAuditCrawl.PreviousHintStatistics != null;

			output.Append("<table class=\"ui celled table very compact\">");

			output.Append("    <thead>");
			output.Append("    <tr>");
			output.Append("        <th style=\"width: 90px;\"></th>");
			output.Append("        <th style=\"width: 70px;\">URLs</th>");

			if (hasPreviousHintStatistics)
			{
				output.Append("        <th style=\"width: 80px;\">Change</th>");
				output.Append("        <th style=\"width: 100px;\">Trend</th>");
			}

			output.Append("        <th>Name</th>");

			output.Append("    </tr>");
			output.Append("    </thead>");
			output.Append("    <tbody>");

			foreach (var hint in hints)
			{
				var id = hint.GetHintId();

				// The indexable counts are passed, so the label and change cells describe the
				// indexable subset only.
				AddHint(output, hint, hasPreviousHintStatistics, $"{id}Indexable",
					hint.IndexableUrls, hint.PreviousIndexableUrls);
			}

			output.Append("    </tbody>");
			output.Append("</table>");

			return HtmlResult(output.ToString());
		}

		[HttpGet]
		public IActionResult GetSectionHintsOrderedByNotIndexableTable()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			var hintsClient = new HintsClient(websiteAuditCrawl);
			HintsClient.LoadCache(websiteAuditCrawl, ProcessDatabaseSession, LicenseClientContext.SubscriptionLicense.Type);

			// Ordered by non-indexable URLs, then their change, then title.
			var hints = hintsClient
				.FetchSectionHints(model.SectionName, model.SubSectionName)
				.OrderByDescending(h => h.NotIndexableUrls)
				.ThenByDescending(h => h.NotIndexableUrlsChange)
				.ThenBy(h => h.Title, StringComparer.Ordinal);

			var output = new StringBuilder();

			var hasPreviousHintStatistics = websiteAuditCrawl.PreviousHintStatistics != null;

			output.Append("<table class=\"ui celled table very compact\">");

			output.Append("    <thead>");
			output.Append("    <tr>");
			output.Append("        <th style=\"width: 90px;\"></th>");
			output.Append("        <th style=\"width: 70px;\">URLs</th>");

			if (hasPreviousHintStatistics)
			{
				output.Append("        <th style=\"width: 80px;\">Change</th>");
				output.Append("        <th style=\"width: 100px;\">Trend</th>");
			}

			output.Append("        <th>Name</th>");

			output.Append("    </tr>");
			output.Append("    </thead>");
			output.Append("    <tbody>");

			foreach (var hint in hints)
			{
				var id = hint.GetHintId();

				// The non-indexable counts are passed, so the row reflects only non-indexable
				// URLs.
				AddHint(output, hint, hasPreviousHintStatistics, $"{id}NotIndexable",
					hint.NotIndexableUrls, hint.PreviousNotIndexableUrls);
			}

			output.Append("    </tbody>");
			output.Append("</table>");

			return HtmlResult(output.ToString());
		}

		[HttpGet]
		public IActionResult GetUrlPerformanceData()
		{
			var model = GetModel<SectionHintsRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// The URL is found by the numeric id in the section hints model, and the licence type
			// goes to the builder.
			var urlResource = ProcessDatabaseSession.Query(new GetUrlResourceQuery(model.Id));

			var builder = new PerformanceUrlDetailsBuilder(websiteAuditCrawl, ProcessDatabaseSession, urlResource, LicenseClientContext.SubscriptionLicense.Type);

			return HtmlResult(builder.Build());
		}

		[HttpGet]
		public IActionResult GetRobotsTxt()
		{
			var model = GetModel<WebsiteAuditCrawlRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			// The robots.txt query is keyed by the crawl id.
			var fetchRobotsTxtQuery = new FetchRobotsTxtQuery(model.WebsiteAuditCrawlId);

			var robotsTxt = ProcessDatabaseSession.Query(fetchRobotsTxtQuery);

			return Json(robotsTxt);
		}

		[HttpGet]
		public IActionResult GetQuickLinksMenu()
		{
			var model = GetModel<WebsiteAuditCrawlRequest>();

			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// The menu HTML is built from the crawl, using the process session.
			var quickLinks = new Dalrotix.Core.WebsiteAuditor.UI.GetQuickLinksMenu(websiteAuditCrawl);
			var html = quickLinks.Build(ProcessDatabaseSession);

			return HtmlResult(html);
		}

		[HttpGet]
		public IActionResult CloudServerGeneratePdf()
		{
			// The crawl id is read from the raw query string as a long. A missing or unparsable
			// value that yields 0 is logged together with the raw input.
			var websiteAuditCrawlId =
				StringExtensions.ToLong(Request.GetQueryString("websiteAuditCrawlId"));
			if (websiteAuditCrawlId == 0)
			{
				Logger.Error(
					"CloudServerGeneratePdf called without a usable WebsiteAuditCrawlId for UserId {UserId}, RawWebsiteAuditCrawlId {RawWebsiteAuditCrawlId}",
					Settings.UserId, Request.GetQueryString("websiteAuditCrawlId"));

				return BadRequest("Missing Id");
			}

			var reportType = Request.GetQueryString("report");
			// The report type is checked against an allowlist before it is used in the file name
			// and the page URL.
			if (!ReportTypeAllowlist.IsValid(reportType))
			{
				Logger.Warning("Rejected invalid report type: {Report}", reportType);
				return BadRequest("Invalid report type");
			}
			var websiteAuditCrawl =
				GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId, false);

			if (websiteAuditCrawl == null)
			{
				return NotFound();
			}

			// A report type of "full" gives ShortName_audit_report.pdf. Any other allowed type X
			// gives ShortName_X_audit_report.pdf.
			var pdfFileName = websiteAuditCrawl.ShortName + "_audit_report.pdf";

			if (!string.Equals(reportType, "full", StringComparison.Ordinal))
			{
				pdfFileName = websiteAuditCrawl.ShortName + "_" + reportType + "_audit_report.pdf";
			}

			Logger.Information("PrintPDF File Name {FileName}", pdfFileName);

			// Points back at this host's server-pdf page, with the crawl id, report type and
			// skip=auth in the hash route.
			var reportDomainWithHashUrl =
				$"http://{Request.Host.Value}/server-pdf.html#/report-builder/initialize?websiteAuditCrawlId={websiteAuditCrawlId}&report={reportType}&skip=auth";

			var reportCreator = new CloudPdfReportCreator(Logger);

			// The PDF directory sits under the data directory and is created if missing.
			var pdfDir = CloudPdfReportCreator.BuildPdfDirectory(DataDirectories.DataDirectory);
			pdfDir.EnsureDirectoryExists();

			var pdfFileAndPath = Path.Combine(pdfDir, pdfFileName);

			Logger.Information("PDF Path: {FilePath}", pdfFileAndPath);

			// The token is the first Authorization header value with the "Bearer " prefix removed
			// and the result trimmed.
			var token = Request.Headers.Authorization.FirstOrDefault()?.Replace("Bearer ", string.Empty)
				.Trim();
			// Without a token the URL is reduced to the bare page with no route, and a placeholder
			// string is sent as the token. Generation is still attempted.
			if (string.IsNullOrEmpty(token))
			{
				token = "token not in header";
				Logger.Error(
					"Print PDF failed: no token in the Authorization HTTP header for WebsiteAuditCrawlId {WebsiteAuditCrawlId}",
					websiteAuditCrawlId);

				reportDomainWithHashUrl = "http://" + Request.Host.Value + "/server-pdf.html";
			}

			var settings = Settings;

			var pdfReportSettings = new CloudPdfReportCreateSettings()
			{
				Url = reportDomainWithHashUrl,
				PrintPageNumbers = settings.ReportPrintPageNumbers,
				PdfFileNameAndPath = pdfFileAndPath,
				JwtToken = token,
				FooterTemplate = settings.ReportPrintFooterTemplate
			};

			// Create reports success as a bool. Success also requires the file to exist on disk
			// afterwards.
			var result = reportCreator.Create(pdfReportSettings);

			if (result)
			{
				if (!System.IO.File.Exists(pdfFileAndPath))
				{
					Logger.Error("Cloud Print PDF Generation Failed: {FilePath}", pdfFileAndPath);
					return BadRequest("PDF failed to generate");
				}

				Logger.Information("Cloud Print PDF Generated: {FilePath}", pdfFileAndPath);
				// Returns the absolute file path as plain text rather than the PDF content.
				return Content(pdfFileAndPath);
			}

			return BadRequest("PDF failed to generate");
		}

		[HttpGet]
		public IActionResult HasSecurityIssues()
		{
			var model = GetModel<WebsiteAuditCrawlRequest>();

			if (GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId, false) ==
				null)
			{
				return NotFound();
			}

			// The query takes no arguments. It relies on the session prepared by the crawl lookup
			// above.
			var result = ProcessDatabaseSession.Query(new HasUrlsWithSecurityIssuesQuery());

			return Json(result);
		}
	}
}
