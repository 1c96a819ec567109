/*
 * Generic Serilog shortcuts that prefix each message template with the short name of the type
 * argument, so logger.Information<OrderService>("Started {Id}", id) writes the template
 * "[OrderService] Started {Id}". Every method validates the template, returns early when its level
 * is disabled, then writes at that one fixed level.
 */
namespace Dalrotix.Logging;

using System;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ILogger = Serilog.ILogger;

public static class SerilogLoggerGenericExtensions
{
    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Information<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
    {
        // Validation runs before the level check, so a null, empty or whitespace template throws
        // even when Information is disabled; null raises ArgumentNullException, the others
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        // Returning early skips building the prefixed template string when the event would be
        // dropped anyway.
        if (!logger.IsEnabled(LogEventLevel.Information)) return;
        // Because the prefix is part of the template text, events from different type arguments
        // carry different templates; typeof(T).Name omits the namespace and, for a generic type,
        // shows its arity, e.g. List`1.
        logger.Write(LogEventLevel.Information, $"[{typeof(T).Name}] " + messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Warning<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        if (!logger.IsEnabled(LogEventLevel.Warning)) return;
        logger.Write(LogEventLevel.Warning, $"[{typeof(T).Name}] " + messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Warning<T>(this ILogger logger, Exception? exception, string messageTemplate, params object[] propertyValues)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        if (!logger.IsEnabled(LogEventLevel.Warning)) return;
        // The exception may be null; it travels with the event instead of being folded into the
        // message text.
        logger.Write(LogEventLevel.Warning, exception, $"[{typeof(T).Name}] " + messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Error<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        if (!logger.IsEnabled(LogEventLevel.Error)) return;
        logger.Write(LogEventLevel.Error, $"[{typeof(T).Name}] " + messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Error<T>(this ILogger logger, Exception? exception, string messageTemplate, params object[] propertyValues)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        if (!logger.IsEnabled(LogEventLevel.Error)) return;
        logger.Write(LogEventLevel.Error, exception, $"[{typeof(T).Name}] " + messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Fatal<T>(this ILogger logger, string messageTemplate, params object[] propertyValues)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        // Fatal variants write at Fatal level and are gated by Fatal.
        if (!logger.IsEnabled(LogEventLevel.Fatal)) return;
        logger.Write(LogEventLevel.Fatal, $"[{typeof(T).Name}] " + messageTemplate, propertyValues);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static void Fatal<T>(this ILogger logger, Exception? exception, string messageTemplate, params object[] propertyValues)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageTemplate);

        if (!logger.IsEnabled(LogEventLevel.Fatal)) return;
        logger.Write(LogEventLevel.Fatal, exception, $"[{typeof(T).Name}] " + messageTemplate, propertyValues);
    }
}
