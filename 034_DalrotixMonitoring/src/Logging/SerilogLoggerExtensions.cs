/*
 * Adds call-site details to Serilog events in two ways. WithSourceContext pushes ambient
 * LogContext properties around a single write, so they show only if the logger enriches from the
 * log context. WithCode instead attaches the properties to a derived logger. WithCode and
 * LogWithStackTrace both go through WriteLog, which adds a captured stack trace as text.
 */
using System.Diagnostics;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

/// Serilog logger extension methods that automatically inject call-site source context.
public static class SerilogLoggerExtensions
{
    /// Logs a message with automatic source context injection (method name, class name, line number).
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void WithSourceContext(
        this ILogger logger,
        LogEventLevel level,
        string messageTemplate,
        string? methodName = null,
        string sourceFilePath = "",
        int sourceLineNumber = 0,
        params object[] propertyValues)
    {
        // The file name stands in as the type name, so "/src/Orders/OrderService.cs" gives
        // "OrderService". The empty default gives an empty string.
        var className = Path.GetFileNameWithoutExtension(sourceFilePath);
        // The methodName, sourceFilePath and sourceLineNumber parameters carry no caller-info
        // attributes here, so callers must pass them. The nested usings pop the properties in
        // reverse order after the write.
        using (LogContext.PushProperty("Method", methodName, false))
        using (LogContext.PushProperty("Type", className, false))
        using (LogContext.PushProperty("LineNumber", sourceLineNumber, false))
        {
            // The pushed properties are visible only during this call.
            logger.Write(level, messageTemplate, propertyValues);
        }
    }

    /// Logs an exception-bearing message with automatic source context injection.
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void WithSourceContext(
        this ILogger logger,
        LogEventLevel level,
        Exception exception,
        string messageTemplate,
        string? methodName = null,
        string sourceFilePath = "",
        int sourceLineNumber = 0,
        params object[] propertyValues)
    {
        // Same derivation as the message-only overload.
        var className = Path.GetFileNameWithoutExtension(sourceFilePath);
        // Passing false logs the values as scalars rather than destructuring them.
        using (LogContext.PushProperty("Method", methodName, false))
        using (LogContext.PushProperty("Type", className, false))
        using (LogContext.PushProperty("LineNumber", sourceLineNumber, false))
        {
            // Only this write sees the pushed properties.
            logger.Write(level, exception, messageTemplate, propertyValues);
        }
    }

    /// Logs a message with automatic code context properties (CodeMethodName, CodeTypeName, CodeLineNumber).
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void WithCode(
        this ILogger logger,
        LogEventLevel level,
        string messageTemplate,
        object[]? propertyValues = null,
        [System.Runtime.CompilerServices.CallerMemberName] string? methodName = null,
        [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
    {
        // With the caller-info attributes, the compiler fills in the caller's member, file and
        // line when they are omitted.
        var className = Path.GetFileNameWithoutExtension(sourceFilePath);
        // ForContext returns a new logger carrying the properties, so the caller's logger is left
        // unchanged.
        var scoped = logger
            .ForContext("CodeMethodName", methodName, false)
            .ForContext("CodeTypeName", className, false)
            .ForContext("CodeLineNumber", sourceLineNumber, false);

        // Skipping two frames leaves out WriteLog and this method, so the trace starts at the
        // caller.
        WriteLog(stackFramesToSkip: 2, scoped, level, exception: null, messageTemplate, propertyValues);
    }

    /// Logs an exception-bearing message with automatic code context properties.
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void WithCode(
        this ILogger logger,
        LogEventLevel level,
        Exception exception,
        string messageTemplate,
        object[]? propertyValues = null,
        [System.Runtime.CompilerServices.CallerMemberName] string? methodName = null,
        [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int sourceLineNumber = 0)
    {
        // Derived the same way as in the message-only WithCode.
        var className = Path.GetFileNameWithoutExtension(sourceFilePath);
        var scoped = logger
            .ForContext("CodeMethodName", methodName, false)
            .ForContext("CodeTypeName", className, false)
            .ForContext("CodeLineNumber", sourceLineNumber, false);

        // A skip count of zero keeps every frame, so the trace starts with WriteLog itself.
        WriteLog(stackFramesToSkip: 0, scoped, level, exception, messageTemplate, propertyValues);
    }

    /// Logs a message with the current stack trace attached.
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void LogWithStackTrace(
        this ILogger logger,
        LogEventLevel level,
        string messageTemplate,
        params object[] propertyValues)
    {
        // Forwards with a null exception so both overloads share one path.
        LogWithStackTrace(logger, level, exception: null, messageTemplate, propertyValues);
    }

    /// Logs an exception-bearing message with the current stack trace attached.
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void LogWithStackTrace(
        this ILogger logger,
        LogEventLevel level,
        Exception? exception,
        string messageTemplate,
        params object[] propertyValues)
    {
        // Two frames are skipped: WriteLog and the frame that called it.
        WriteLog(stackFramesToSkip: 2, logger, level, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    /// The shared sink for WithCode and LogWithStackTrace; it adds the CodeStack property before
    /// writing.
    /// </summary>
    private static void WriteLog(
        int stackFramesToSkip,
        ILogger logger,
        LogEventLevel level,
        Exception? exception,
        string messageTemplate,
        object[]? propertyValues)
    {
        // Checking the level first means the stack is captured only when the event will be
        // written.
        if (!logger.IsEnabled(level))
        {
            return;
        }

        // The frame count is relative to WriteLog's own frame.
        var stack = new StackTrace(stackFramesToSkip);
        logger
            .ForContext("CodeStack", stack.ToString(), false)
            .Write(level, exception, messageTemplate, propertyValues);
    }
}
