/*
 * When a log event carries an exception, adds the properties ExceptionIdentity.CreateProperties
 * builds from it; events without an exception are left untouched.
 */
using Serilog.Core;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

/// Serilog enricher that adds low-cost exception identity properties.
internal sealed class ExceptionIdentityEnricher : ILogEventEnricher
{
    internal const string ExceptionTypePropertyName = "ExceptionType";
    internal const string ExceptionFingerprintPropertyName = "ExceptionFingerprint";

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var exception = logEvent.Exception;
        if (exception is null)
        {
            return;
        }

        foreach (var property in ExceptionIdentity.CreateProperties(exception))
        {
            // AddOrUpdateProperty replaces any same-named property already on the event, so these
            // identity values override earlier ones.
            logEvent.AddOrUpdateProperty(property);
        }
    }
}
