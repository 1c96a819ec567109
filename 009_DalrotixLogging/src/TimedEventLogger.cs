/*
 * Holds a Serilog logger, a context string and an enabled flag, which defaults to off. It starts a
 * stopwatch on construction, so elapsed time counts from creation.
 */
using Serilog.Events;
using Dalrotix.Core.Utilities;

namespace Dalrotix.Logging;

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
        _stopwatch = ValueStopwatch.StartNew();
    }
}
