using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

namespace Dalrotix.Core.Api.Internal;

public class LoggingController : BaseController
{
	private readonly IAuditBackgroundServiceController _auditBackgroundServiceController;

	internal const int MaxSubmittedMessageLength = 2000;

	public LoggingController(IServiceScopeFactory serviceScopeFactory)
	{
		this.Logger = this.Logger.ForContext(this.GetType());

		using var scope = serviceScopeFactory.CreateScope();
		_auditBackgroundServiceController = scope.ServiceProvider.GetRequiredService<IAuditBackgroundServiceController>();
	}

	/// <summary>
	/// Caps the UI's submitted log message. Null is returned unchanged. Result is always at most
	/// <see cref="MaxSubmittedMessageLength"/> + 1 characters (capped text plus ellipsis).
	/// </summary>
	internal static string? Cap(string? message)
	{
		// Messages at the limit are returned unchanged. For example, a 2,000-character message
		// stays as it is, while a 2,500-character one becomes 2,000 characters plus the ellipsis.
		if (message == null || message.Length <= MaxSubmittedMessageLength)
		{
			return message;
		}

		return message[..MaxSubmittedMessageLength] + "…";
	}

	/// <summary>
	/// Called by the UI.
	/// </summary>
	[HttpPost]
	[AllowAnonymous]
	public IActionResult SendLog([FromBody] Requests.SendLogEventRequest request)
	{
		try
		{
			// A message is written unless the request limits logging to when the background service
			// is running and it is not running. Either way the request still returns true.
			if (!request.OnlyLogWhenRunning || _auditBackgroundServiceController.IsRunning())
			{
				Logger.Write(request.Level, "UI: {SubmittedMessage}", Cap(request.Message));
			}

			return Json(true);
		}
		catch (Exception x)
		{
			// The message is capped here as well, so a failed request cannot write an oversized
			// entry to the log.
			Logger.Error(x, "Error while sending log event with SubmittedMessage {SubmittedMessage}", Cap(request.Message));
		}

		return Json(false);
	}

	[HttpPost]
	public IActionResult UpdateLogEventLevel([FromBody] Requests.UpdateLogEventLevelRequest request)
	{
		Logger.Warning("Updated application logger LogEventLevel to {Level}", request.LogEventLevel);
		// This changes the live logger levels first and then saves the level, so it also applies
		// after a restart.
		LokiLogger.UpdateLogLevels(request.LogEventLevel);

		var settings = GetCurrentSettings();
		settings.LoggingEventLevel = request.LogEventLevel;
		SaveSettingsToDatabase(settings);

		return Ok(request.LogEventLevel);
	}

	[HttpPost]
	public IActionResult ChangeApplicationLogLevel([FromBody] LogEventLevel logEventLevel, string key)
	{
		Logger.Warning("Updated application logger LogEventLevel to {Level}", logEventLevel);
		LokiLogger.UpdateLogLevels(logEventLevel);

		var settings = GetCurrentSettings();
		settings.LoggingEventLevel = logEventLevel;
		SaveSettingsToDatabase(settings);

		return Ok(logEventLevel);
	}

	[HttpPost]
	public IActionResult ChangeProcessLogLevel([FromBody] LogEventLevel logEventLevel, string key)
	{
		// Only the saved setting is changed here. The live logger levels are left untouched.
		Logger.Warning("Updated process logger LogEventLevel to {Level}", logEventLevel);

		var settings = GetCurrentSettings();
		settings.LoggingEventLevel = logEventLevel;
		SaveSettingsToDatabase(settings);

		return Ok(logEventLevel);
	}
}
