using Microsoft.AspNetCore.Http;
using Serilog.Core;
using Serilog.Events;

namespace Dalrotix.Monitoring.CorrelationId;

/// <summary>
///     Stamps the canonical correlation ID onto every Serilog event as `dalrotix.request.id`,
///     with a scalar `CorrelationId` alias when the event lacks that property. Outside an HTTP
///     request nothing is stamped; without a resolved ID or an inbound header, nothing is
///     stamped unless adding a value is requested.
/// </summary>
public sealed class SerilogCorrelationIdEnricher : ILogEventEnricher
{
    private readonly bool _addValueIfHeaderAbsence;
    private readonly IHttpContextAccessor _contextAccessor;

    /// <summary>
    /// headerKey is accepted but never used.
    /// </summary>
    public SerilogCorrelationIdEnricher(string headerKey, bool addValueIfHeaderAbsence)
        : this(headerKey, addValueIfHeaderAbsence, new HttpContextAccessor())
    {
    }

    internal SerilogCorrelationIdEnricher(string headerKey, bool addValueIfHeaderAbsence,
        IHttpContextAccessor contextAccessor)
    {
        _addValueIfHeaderAbsence = addValueIfHeaderAbsence;
        _contextAccessor = contextAccessor;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Without an HTTP request nothing is added.
        var context = _contextAccessor.HttpContext;

        if (context == null)
        {
            return;
        }

        var resolved = RequestCorrelationContext.Get(context);
        if (resolved == null)
        {
            // The ID is created here only if one of the inbound headers is present or adding is
            // enabled. Otherwise the event stays untouched.
            if (!_addValueIfHeaderAbsence
                && !context.Request.Headers.ContainsKey(
                    CorrelationIdMiddleware.CorrelationIdHeader)
                && !context.Request.Headers.ContainsKey(
                    RequestCorrelationContext.FallbackHeader))
            {
                return;
            }

            resolved = RequestCorrelationContext.Resolve(context);
        }

        // AddOrUpdateProperty for canonical and AddPropertyIfAbsent for alias keep authority:
        // inbound/API identity wins, while a value the event already carries is never overwritten.
        logEvent.AddOrUpdateProperty(propertyFactory.CreateProperty(
            RequestCorrelationContext.PropertyName, resolved.RequestId));
        logEvent.AddPropertyIfAbsent(
            propertyFactory.CreateProperty("CorrelationId", resolved.RequestId));
    }
}
