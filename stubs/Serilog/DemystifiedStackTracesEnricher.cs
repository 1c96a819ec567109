// Stands in for Serilog.Enrichers.Demystifier (the WithDemystifiedStackTraces enrichment Program calls), which no
// registry here serves. It hands the work to Ben.Demystifier: every logged exception gets its stack trace demystified.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog;

public static class DemystifiedStackTracesLoggerConfigurationExtensions
{
    public static LoggerConfiguration WithDemystifiedStackTraces(this LoggerEnrichmentConfiguration enrich)
        => enrich.With(new DemystifiedStackTracesEnricher());

    private sealed class DemystifiedStackTracesEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory) => logEvent.Exception?.Demystify();
    }
}
