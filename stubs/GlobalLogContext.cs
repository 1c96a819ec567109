// Stand-in for the NuGet package Serilog.Enrichers.GlobalLogContext (not served): a process-wide
// set of log properties (GlobalLogContext.PushProperty) and the enricher that adds them to every
// event of a logger built with Enrich.FromGlobalLogContext(). Only the members 009 calls.
using System.Collections.Immutable;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Context
{
    public static class GlobalLogContext
    {
        private static ImmutableList<(string Name, object? Value, bool Destructure)> _properties = ImmutableList<(string, object?, bool)>.Empty;

        internal static ImmutableList<(string Name, object? Value, bool Destructure)> Properties => Volatile.Read(ref _properties);

        /// <summary>
        /// Adds a property to every later event of the enriched loggers; disposing the result
        /// removes it again.
        /// </summary>
        public static IDisposable PushProperty(string name, object? value, bool destructureObjects = false)
        {
            var entry = (name, value, destructureObjects);
            ImmutableInterlocked.Update(ref _properties, list => list.Add(entry));
            return new Popper(entry);
        }

        private sealed class Popper : IDisposable
        {
            private (string, object?, bool)? _entry;

            public Popper((string, object?, bool) entry) => _entry = entry;

            public void Dispose()
            {
                if (_entry is { } entry)
                {
                    _entry = null;
                    ImmutableInterlocked.Update(ref _properties, list => list.Remove(entry));
                }
            }
        }
    }

    internal sealed class GlobalLogContextEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // The latest push of a name wins, as with LogContext.
            foreach (var (name, value, destructure) in Enumerable.Reverse(GlobalLogContext.Properties))
            {
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(name, value, destructure));
            }
        }
    }
}

namespace Serilog
{
    public static class GlobalLogContextLoggerConfigurationExtensions
    {
        public static LoggerConfiguration FromGlobalLogContext(this LoggerEnrichmentConfiguration enrich)
        {
            return enrich.With(new Serilog.Context.GlobalLogContextEnricher());
        }
    }
}
