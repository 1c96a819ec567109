/*
 * Adds an EventType property holding a MurmurHash3 of the raw message template text, not the
 * rendered message, so events from one template share a value whatever their arguments; an
 * EventType already on the event is kept.
 */
namespace Dalrotix.Logging;

using System;
using System.Text;
using Serilog.Core;
using Serilog.Events;

internal class EventTypeEnricher : ILogEventEnricher
{
    const uint Seed = 420;

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var messageTemplate = logEvent.MessageTemplate;
        var message = messageTemplate.Text;
        ReadOnlySpan<byte> bytes = Encoding.UTF8.GetBytes(message).AsSpan();
        uint hashed = MurmurHash3.Hash32(ref bytes, Seed);
        var eventTypeProperty = propertyFactory.CreateProperty("EventType", hashed);
        logEvent.AddPropertyIfAbsent(eventTypeProperty);
    }
}
