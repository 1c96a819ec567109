/*
 * Adds Serilog helpers that record where a log call came from, plus a method that plugs Serilog
 * into Microsoft.Extensions.Logging. Both WithCode overloads tag the logger with the caller's
 * member name, source file name and line number, which the compiler fills in, then hand off to
 * WriteLog. The LogWithStackTrace overloads go to WriteLog directly. WriteLog checks the level,
 * attaches a CodeStack property and writes the event.
 */
namespace Dalrotix.Logging;

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using ILogger = Serilog.ILogger;

public static class SerilogLoggerExtensions
{
    static readonly object[] NoPropertyValues = [];

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void WithCode(this ILogger logger,
        LogEventLevel level,
        string messageTemplate,
        object[]? propertyValues = null,
        [CallerMemberName] string? methodName = null,
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        var fileName = System.IO.Path.GetFileNameWithoutExtension(sourceFilePath);
        // The null-forgiving operator relies on CallerMemberName filling methodName whenever the
        // caller omits it.
        var logContext = logger.ForContext("CodeMethodName", methodName!)
            .ForContext("CodeTypeName", fileName)
            .ForContext("CodeLineNumber", sourceLineNumber);
        WriteLog(0, logContext, level, null, messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void WithCode(this ILogger logger,
        LogEventLevel level,
        Exception exception,
        string messageTemplate,
        object[]? propertyValues = null,
        [CallerMemberName] string? methodName = null,
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        var fileName = System.IO.Path.GetFileNameWithoutExtension(sourceFilePath);
        var logContext = logger.ForContext("CodeMethodName", methodName!)
            .ForContext("CodeTypeName", fileName)
            .ForContext("CodeLineNumber", sourceLineNumber);
        WriteLog(2, logContext, level, exception, messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void LogWithStackTrace(this ILogger logger, LogEventLevel level,
        string messageTemplate,
        params object[] propertyValues)
    {
        LogWithStackTrace(logger, level, (Exception?)null, messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void LogWithStackTrace(this ILogger logger, LogEventLevel level, Exception? exception,
        string messageTemplate,
        params object[] propertyValues)
    {
        //otherwise the CodeStack points to this location
        WriteLog(2, logger, level, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    /// stackFramesToSkip counts from WriteLog's own frame: 0 keeps that frame, and 2 drops WriteLog
    /// and its direct caller.
    /// </summary>
    static void WriteLog(int stackFramesToSkip, ILogger logger, LogEventLevel level,
        Exception? exception,
        string messageTemplate, object[]? propertyValues)
    {
        // Simulate what ILogger does
        if (!logger.IsEnabled(level)) return;

        // The trace is captured and rendered only after the level check, so disabled levels never
        // pay for it.
        var stack = new System.Diagnostics.StackTrace(stackFramesToSkip);
        var stackString = stack.ToString();

        var logContext = logger
            .ForContext("CodeStack", stackString);

        logContext.Write(level, exception, messageTemplate, propertyValues);
    }

    // Copied from: SerilogLoggerProvider::AddSerilog(...) (https://github.com/serilog/serilog-extensions-logging/blob/8ed55b1ff24900172861aa2c4464d17a0700d0cf/src/Serilog.Extensions.Logging/Extensions/Logging/SerilogLoggerProvider.cs)
    public static ILoggingBuilder AddDalrotixLogger(this ILoggingBuilder builder, ILogger? logger = null, bool dispose = false)
    {
        if (builder == null) throw new ArgumentNullException(nameof(builder));
        // With dispose set, a factory builds the provider so the DI container owns it and disposes
        // it with the service provider; otherwise one instance is created now and registered as
        // is.
        if (dispose)
            builder.Services.AddSingleton<ILoggerProvider>(services => new SerilogLoggerProvider(logger, dispose: true));
        else
            builder.AddProvider(new SerilogLoggerProvider(logger));
        //otherwise minimum log level is Critical!
        builder.AddFilter<SerilogLoggerProvider>(null, level: Microsoft.Extensions.Logging.LogLevel.Trace);
        return builder;
    }
}
