/*
 * Times an operation from construction onward. When enabled, it logs a warning with the context if
 * the operation took 5000 ms or longer; otherwise it writes nothing.
 */
using System;
using Serilog;
using Dalrotix.Core.Utilities;
using Dalrotix.Monitoring;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Core.Data;

public sealed class TimedEventLogger
{
	private readonly Serilog.ILogger _logger;
	private readonly string _context;
	private readonly bool _enabled;
	private readonly ValueStopwatch _stopwatch;
	private const int WarningThresholdMilliseconds = 5000;

	public TimedEventLogger(Serilog.ILogger logger, string context, bool enabled = false)
	{
		_logger = logger;
		_context = context;
		_enabled = enabled;
		// Timing starts here, so the logger must be constructed when the operation begins.
		_stopwatch = ValueStopwatch.StartNew();
	}

	public void LogTimeTaken()
	{
		if (!_enabled)
		{
			return;
		}

		TimeSpan elapsedTime = _stopwatch.GetElapsedTime();
		if (elapsedTime.TotalMilliseconds >= WarningThresholdMilliseconds)
		{
			// The elapsed time is truncated to whole milliseconds for the log value.
			_logger.WithCode(global::Serilog.Events.LogEventLevel.Warning, "{Operation} took {ElapsedMs}ms", propertyValues: [_context, (long)elapsedTime.TotalMilliseconds]);
		}
	}
}
