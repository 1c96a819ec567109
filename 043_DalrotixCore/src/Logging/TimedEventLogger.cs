/*
 * Times a block of code and logs when it was entered and how long it took. Construction checks
 * that the logger accepts Verbose or Debug events. If it does, the constructor starts a stopwatch,
 * reads the stack to find the timed method and its caller, and writes an "entered" event.
 * LogTimeTaken then writes the elapsed milliseconds under the same names. Callers must create the
 * struct at the start of the block and call LogTimeTaken at the end. When logging is off, both
 * steps write nothing.
 */
using System;
using System.Diagnostics;
using Serilog;
using Serilog.Events;
using Dalrotix.Core.Data;
using Dalrotix.Core.Utilities;
using Dalrotix.Common.Utilities;

namespace Dalrotix.Core.Logging;

public readonly struct TimedEventLogger
{
    private readonly bool _loggingEnabled;    
    private readonly ILogger _logger;
    private readonly string _messagePrefix;
    private readonly ValueStopwatch _valueStopWatch;
    private readonly string _methodName;
    private readonly string _callingFrameMethodName;
    private readonly string _callingFrameType;
    private readonly LogEventLevel _logEventLevel;

    public TimedEventLogger(ILogger logger, string messagePrefix, int stackFramesToSkip = 1)
    {
        // Every field gets a value before the early return below, so the struct is fully assigned
        // on the null-logger path too.
        _loggingEnabled = false;
        _logger = null;
        _messagePrefix = null;
        _valueStopWatch = default;
        _methodName = null;
        _callingFrameMethodName = null;
        _callingFrameType = null;
        _logEventLevel = LogEventLevel.Verbose;

        if (logger is null)
        {
            Log.Error($"{nameof(TimedEventLogger)} logger is null");
            return;
        }

        // Timing is active only if Verbose or Debug events would be written, so with a higher
        // minimum level no stack walk or stopwatch cost is paid.
        _loggingEnabled = logger.IsEnabled(LogEventLevel.Verbose) || logger.IsEnabled(LogEventLevel.Debug);
        _logger = logger;
        _messagePrefix = messagePrefix;

        // Verbose is chosen when allowed, otherwise Debug. Fatal is set only when disabled, and it
        // is never written, because both writes check _loggingEnabled first.
        if (_loggingEnabled)
            _logEventLevel = logger.IsEnabled(LogEventLevel.Verbose) ? LogEventLevel.Verbose : LogEventLevel.Debug;
        else
            _logEventLevel = LogEventLevel.Fatal;

        if (_loggingEnabled)
        {
            _valueStopWatch = ValueStopwatch.StartNew();

            //Get calling method name
            var stackTrace = new StackTrace(stackFramesToSkip);
            var stackFrames = stackTrace.GetFrames();

            if (stackTrace.FrameCount > 0)
            {
                System.Reflection.MethodBase sf = stackFrames[0].GetMethod();
                _methodName = sf.Name;
                // "NONE" stays as the caller label when only one frame exists.
                _callingFrameType = "NONE";
                _callingFrameMethodName = "NONE";

                if (stackTrace.FrameCount > 1)
                {
                    System.Reflection.MethodBase sf1 = stackFrames[1].GetMethod();
                    _callingFrameMethodName = sf1.Name;
                    _callingFrameType = sf1.ReflectedType.FullName;
                }
                
                ILogger startLogger = _logger;

                // The full stack trace is attached as a property only at Verbose, which keeps
                // Debug events smaller.
                if (_logEventLevel == LogEventLevel.Verbose)
                {
                    startLogger = _logger.ForContext("StackTrace", stackTrace.ToString());
                }
                
                // The arguments fill the template in order: {Action} gets the timed method's name,
                // and {Type}.{Method} get the calling frame's type and method.
                startLogger.Write(_logEventLevel, "[{Prefix}] {Action} for {Type}.{Method} entered", _messagePrefix,
                    _methodName, _callingFrameType, _callingFrameMethodName);
            }
            else
            {
                // With no frames, timing is switched off, so a later LogTimeTaken writes nothing.
                _loggingEnabled = false;
                Log.Error($"{nameof(TimedEventLogger)} Not Enough StackTrace Frames");
            }
        }
    }
    
    /// <summary>
    /// The threshold is in milliseconds. With the default of 60000, a block taking 75000 ms is
    /// logged as Warning, and one taking 200 ms is logged at the Verbose or Debug level chosen in
    /// the constructor.
    /// </summary>
    public void LogTimeTaken(double timeToLogEventAsWarning = 60000)
    {
        // A default(TimedEventLogger) also has this flag false, so calling this on an
        // unconstructed value is a no-op.
        if (_loggingEnabled)
        {
            double timeTaken = _valueStopWatch.GetElapsedTime().TotalMilliseconds;

            LogEventLevel logEventLevel = timeTaken > timeToLogEventAsWarning ? LogEventLevel.Warning : _logEventLevel;

            _logger.Write(logEventLevel, "[{Prefix}] {Action} for {Type}.{Method} took {Time}ms", _messagePrefix,
                _methodName, _callingFrameType, _callingFrameMethodName, timeTaken);
        }
    }

}
