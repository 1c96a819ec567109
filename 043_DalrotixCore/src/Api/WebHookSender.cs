/*
 * Sends outbound webhook notifications for audit lifecycle events (suspended, unsuspended,
 * started, stopped, cancelled, paused, error, finished). Every public method follows the same
 * path. It reads the shared settings and returns early unless the licence type is Cloud and that
 * event's URL is set. It then hands a closure to SendData, which queues it on the thread pool only
 * when DalrotixConfig.IsCloud is true. Inside the closure the payload is serialized to JSON,
 * posted with the shared webhook secret key, and any failure is logged rather than thrown, so
 * callers neither wait for the HTTP call nor see delivery errors.
 */
using System.Net;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Api.Data.Responses;
using Dalrotix.Core.Data;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Json;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api;

/// <summary>
/// Holds no state besides the logger, so calls for different events share only the settings object
/// and the thread pool.
/// </summary>
static class WebHookSender
{
	/// <summary>
	/// Logger tagged with this type as its source context. Background failures are reported only
	/// through it.
	/// </summary>
	static readonly ILogger Logger = Log.ForContext(typeof(WebHookSender));

	public static void AuditsSuspended()
	{
		// Settings are read on the calling thread. The closure below keeps this same reference and
		// reads the URL and secret key from it when it runs.
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		// Both conditions must hold for anything to be sent: licence type Cloud and a non-empty
		// URL. An empty URL turns off this one event without affecting the others.
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditsSuspendedWebhookUrl.IsNullOrEmpty())
		{
			return;
		}

		// Everything inside the lambda runs later, if at all, so this method returns before
		// serialization or the HTTP call starts.
		SendData(() =>
		{
			try
			{
				// The payload carries only a timestamp. UtcNow converted to local time gives the
				// same wall-clock value as the DateTime.Now used by the other events.
				var requestData = new WebHookNotificationRequestData<DateTime>(DateTime.UtcNow.ToLocalTime());
				var data = JsonHelper.Serialize(requestData, DefaultJsonSerializerOptions.Default);

				// Request configuration is rebuilt from settings on every send rather than cached.
				var config = WebRequesterConfig.Create(settings);
				// The same WebhookSecretKey is used for every event type. Failures are read from
				// the returned response's WebException and Exception fields.
				var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditsSuspendedWebhookUrl), config, data, settings.WebhookSecretKey);
				// Only status 200 counts as success. Other 2xx codes such as 201 or 204 fall
				// through to the logging branch below.
				if (response.StatusCode == HttpStatusCode.OK)
				{
					return;
				}

				// WebException is checked first, so when both fields are set only it is logged. A
				// non-OK response with neither field set is not logged at all.
				if (response.WebException != null)
				{
					Logger.Warning(response.WebException, "Audits suspended webhook failed to send");
				}
				else if (response.Exception != null)
				{
					Logger.Warning(response.Exception, "Audits suspended webhook failed to send");
				}
			}
			catch (Exception ex)
			{
				// Catches anything thrown while building, serializing or posting, and logs it at
				// Error level rather than the Warning used for failed responses. Nothing is
				// rethrown, since no caller awaits this closure.
				Logger.Error(ex, "Audits suspended webhook failed to send");
			}
		});
	}

	/// <summary>
	/// Same flow as AuditsSuspended, posted to the unsuspended URL with the same timestamp-only
	/// payload.
	/// </summary>
	public static void AuditsUnsuspended()
	{
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditsUnsuspendedWebhookUrl.IsNullOrEmpty())
		{
			return;
		}

		SendData(() =>
		{
			try
			{
				var requestData = new WebHookNotificationRequestData<DateTime>(DateTime.Now);
				var data = JsonHelper.Serialize(requestData, DefaultJsonSerializerOptions.Default);

				var config = WebRequesterConfig.Create(settings);
				var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditsUnsuspendedWebhookUrl), config, data, settings.WebhookSecretKey);
				if (response.StatusCode == HttpStatusCode.OK)
				{
					return;
				}

				if (response.WebException != null)
				{
					Logger.Warning(response.WebException, "Audits unsuspended webhook failed to send");
				}
				else if (response.Exception != null)
				{
					Logger.Warning(response.Exception, "Audits unsuspended webhook failed to send");
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Audits unsuspended webhook failed to send");
			}
		});
	}


	/// <summary>
	/// The websiteAudit argument supplies only its Name. All other payload fields come from the
	/// crawl.
	/// </summary>
	public static void AuditStarted(WebsiteAudit websiteAudit,WebsiteAuditCrawl websiteAuditCrawl)
	{
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditStartedWebhookUrl.IsNullOrEmpty()) {
			return;
		}
			
		SendData(() => {
				
			try {
				// Payload field order is audit id, audit name, crawl id, crawl URL, timestamp, and
				// the generic type arguments must follow it, for example (12, "Shop", 345, crawl
				// URL, now).
				var requestData = new WebHookNotificationRequestData<long,string,long,string,DateTime>(websiteAuditCrawl.WebsiteAuditId,websiteAudit.Name, websiteAuditCrawl.Id, websiteAuditCrawl.Url, DateTime.Now);
				var data = JsonHelper.Serialize(requestData, DefaultJsonSerializerOptions.Default);

				var config = WebRequesterConfig.Create(settings);
				var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditStartedWebhookUrl), config, data, settings.WebhookSecretKey);
				if (response.StatusCode == HttpStatusCode.OK)
				{
					return;
				}

				if (response.WebException != null)
				{
					// Crawl id and URL are passed as structured log properties so a failure can be
					// traced to one crawl.
					Logger.Warning(response.WebException, "Audit started webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
				}
				else if (response.Exception != null)
				{
					Logger.Warning(response.Exception, "Audit started webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Audit started webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
			}
		});
	}

	/// <summary>
	/// Same payload shape and flow as AuditStarted, posted to the stopped URL.
	/// </summary>
	public static void AuditStopped(WebsiteAudit websiteAudit,WebsiteAuditCrawl websiteAuditCrawl)
	{
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditStoppedWebhookUrl.IsNullOrEmpty())
		{
			return;
		}
		SendData(
			() =>
			{
				try
				{
					var requestData = new WebHookNotificationRequestData<long, string, long, string, DateTime>(websiteAuditCrawl.WebsiteAuditId, websiteAudit.Name, websiteAuditCrawl.Id, websiteAuditCrawl.Url, DateTime.Now);
					var data = JsonHelper.Serialize(requestData, DefaultJsonSerializerOptions.Default);
					var config = WebRequesterConfig.Create(settings);
					var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditStoppedWebhookUrl), config, data, settings.WebhookSecretKey);
					if (response.StatusCode == HttpStatusCode.OK)
					{
						return;
					}

					if (response.WebException != null)
					{
						Logger.Warning(response.WebException, "Audit stopped webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
					else if (response.Exception != null)
					{
						Logger.Warning(response.Exception, "Audit stopped webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Audit stopped webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
				}
			}
		);
	}

	/// <summary>
	/// Same as AuditStopped, but posted to the cancelled URL.
	/// </summary>
	public static void AuditCancelled(WebsiteAudit websiteAudit,WebsiteAuditCrawl websiteAuditCrawl)
	{
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditCancelledWebhookUrl.IsNullOrEmpty())
		{
			return;
		}
		SendData(
			() =>
			{
				try
				{
					var requestData = new WebHookNotificationRequestData<long, string, long, string, DateTime>(websiteAuditCrawl.WebsiteAuditId, websiteAudit.Name, websiteAuditCrawl.Id, websiteAuditCrawl.Url, DateTime.Now);
					var data = JsonHelper.Serialize(requestData, DefaultJsonSerializerOptions.Default);
					var config = WebRequesterConfig.Create(settings);
					var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditCancelledWebhookUrl), config, data, settings.WebhookSecretKey);
					if (response.StatusCode == HttpStatusCode.OK)
					{
						return;
					}

					if (response.WebException != null)
					{
						Logger.Warning(response.WebException, "Audit cancelled webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
					else if (response.Exception != null)
					{
						Logger.Warning(response.Exception, "Audit cancelled webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Audit cancelled webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
				}
			}
		);
	}

	/// <summary>
	/// Same as AuditStopped, but posted to the paused URL.
	/// </summary>
	public static void AuditPaused(WebsiteAudit websiteAudit, WebsiteAuditCrawl websiteAuditCrawl)
	{
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditPausedWebhookUrl.IsNullOrEmpty())
		{
			return;
		}
		SendData(
			() =>
			{
				try
				{
					var requestData = new WebHookNotificationRequestData<long, string, long, string, DateTime>(websiteAuditCrawl.WebsiteAuditId, websiteAudit.Name, websiteAuditCrawl.Id, websiteAuditCrawl.Url, DateTime.Now);
					var data = JsonHelper.Serialize(requestData, DefaultJsonSerializerOptions.Default);
					var config = WebRequesterConfig.Create(settings);
					var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditPausedWebhookUrl), config, data, settings.WebhookSecretKey);
					if (response.StatusCode == HttpStatusCode.OK)
					{
						return;
					}

					if (response.WebException != null)
					{
						Logger.Warning(response.WebException, "Audit paused webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
					else if (response.Exception != null)
					{
						Logger.Warning(response.Exception, "Audit paused webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Audit paused webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
				}
			}
		);
	}

	/// <summary>
	/// Unlike the other crawl events, this payload omits the audit name and carries a single status
	/// reason instead.
	/// </summary>
	public static void AuditError(WebsiteAudit websiteAudit, WebsiteAuditCrawl websiteAuditCrawl)
	{
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditErrorWebhookUrl.IsNullOrEmpty())
		{
			return;
		}
		SendData(
			() =>
			{
				try
				{
					// The reason starts as Error and is replaced by the first non-empty value of
					// LowMemoryReason, PausedReason and StoppedReason, in that priority. For
					// example, with Error "timeout", PausedReason "user" and StoppedReason
					// "limit", "user" is sent. If all three are empty, "timeout" is sent.
					var statusReason = websiteAuditCrawl.Error;
					if (websiteAuditCrawl.LowMemoryReason.IsNotNullOrEmpty())
					{
						statusReason = websiteAuditCrawl.LowMemoryReason;
					}
					else if (websiteAuditCrawl.PausedReason.IsNotNullOrEmpty())
					{
						statusReason = websiteAuditCrawl.PausedReason;
					}
					else if (websiteAuditCrawl.StoppedReason.IsNotNullOrEmpty())
					{
						statusReason = websiteAuditCrawl.StoppedReason;
					}

					// Field order here is audit id, crawl id, reason, URL, timestamp, so the
					// second and third type arguments are long then string, unlike the other crawl
					// events.
					var requestData = new WebHookNotificationRequestData<long, long, string, string, DateTime>(websiteAuditCrawl.WebsiteAuditId, websiteAuditCrawl.Id, statusReason, websiteAuditCrawl.Url, DateTime.Now);
					var data = JsonHelper.Serialize(requestData, DefaultJsonSerializerOptions.Default);
					var config = WebRequesterConfig.Create(settings);
					var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditErrorWebhookUrl), config, data, settings.WebhookSecretKey);
					if (response.StatusCode == HttpStatusCode.OK)
					{
						return;
					}
					
					if (response.WebException != null)
					{
						Logger.Warning(response.WebException, "Audit error webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
					else if (response.Exception != null)
					{
						Logger.Warning(response.Exception, "Audit error webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Audit error webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
				}
			}
		);
	}

	/// <summary>
	/// The payload is the crawl's historical data. processDatabaseSession may be null and is used
	/// only when that data has to be built.
	/// </summary>
	public static void AuditFinished(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession? processDatabaseSession)
	{
		var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
		if (settings.LicenseType != License.Abstractions.LicenseType.Cloud || settings.AuditFinishedWebhookUrl.IsNullOrEmpty())
		{
			return;
		}
		SendData(
			() =>
			{
				try
				{
					// The session is created and disposed inside the background action, so it does
					// not depend on any session held by the caller.
					using var readableSession = MainDatabaseSessionFactory.CreateWriteableSession();
					var audit = readableSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
					// The audit is fully deserialized here, even though it is needed only when no
					// stored historical data exists.
					audit.DeserializeAll();

					// Stored data for the audit is preferred. Only when none exists is it built
					// from the audit and this crawl, and a null result from both steps means
					// nothing is sent and nothing is logged.
					var historicalData = HistoricalDataFetcher.FetchLatestData(websiteAuditCrawl.WebsiteAuditId);
					if (historicalData == null)
					{
						var result = HistoricalDataFetcher.BuildCrawlHistoricalData(audit, websiteAuditCrawl, processDatabaseSession);
						historicalData = result?.Data;
					}

					if (historicalData == null)
					{
						return;
					}

					// An end year before 2017 is treated as unset and replaced by the current
					// local time. For example, year 1 becomes now, while a year of exactly 2017 is
					// kept.
					if (historicalData.EndDate.Year < 2017)
					{
						historicalData.EndDate = DateTime.Now;
					}

					
					// The historical data object itself is the payload, not a
					// WebHookNotificationRequestData wrapper as in the other events.
					var data = JsonHelper.Serialize(historicalData, DefaultJsonSerializerOptions.Default);
					var config = WebRequesterConfig.Create(settings);
					var response = HttpRequester.PostWebhook(UriHelper.TryCreate(settings.AuditFinishedWebhookUrl), config, data, settings.WebhookSecretKey);
					if (response.StatusCode == HttpStatusCode.OK)
					{
						return;
					}

					if (response.WebException != null)
					{
						Logger.Warning(response.WebException, "Audit finished webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
					else if (response.Exception != null)
					{
						Logger.Warning(response.Exception, "Audit finished webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex, "Audit finished webhook failed to send for {WebsiteAuditCrawlId} {Url}", websiteAuditCrawl.Id, websiteAuditCrawl.Url);
				}
			}
		);
	}

	/// <summary>
	/// Starts the action without awaiting it, so delivery order between events is not guaranteed.
	/// This second cloud check uses DalrotixConfig.IsCloud, which is separate from the licence-type
	/// check in the callers.
	/// </summary>
	static void SendData(Action action)
	{
		// When not cloud this returns silently: the closure never runs and nothing is logged.
		if (!StaticServiceProvider.Common.DalrotixConfig.IsCloud)
		{
			return;
		}
		
		// Only queueing the work is guarded here, and the returned Task is discarded. Exceptions
		// raised inside the action are handled by each caller's own try block.
		try {
			Task.Run(() => action());
		}
		catch
		{
		}
	}
}
