using System.Collections.Frozen;
using Serilog.Core;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

/// <summary>
/// Adds the handled-error key-value pairs that identify the crawl or audit an
/// exception concerns, as top-level Serilog properties.
///
/// On the exception itself these pairs are reachable only through its rendered form.
/// Issue identity, metrics, and logs are all derived from Serilog properties, so only a
/// property reaches every signal.
/// Promotion is an allow-list: never the whole Data collection, whose keys and
/// values are set ad hoc across the codebase - values can carry credentials
/// (site-auth passwords) or personal data (OAuth tokens).
/// </summary>
internal sealed class ExceptionDataEnricher : ILogEventEnricher
{
    internal static readonly FrozenSet<string> AllowedKeys = FrozenSet.ToFrozenSet<string>(
    [
        "WebsiteAuditCrawlId",
        "WebsiteAuditId",
        "UrlListId",
        "UrlHash",
        "JobName"
    ], StringComparer.Ordinal);

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Walks the InnerException chain only; aggregates' other inner exceptions are not read.
        for (var current = logEvent.Exception; current != null; current = current.InnerException)
        {
            if (current.Data.Count == 0)
            {
                continue;
            }

            foreach (var key in AllowedKeys)
            {
                if (!current.Data.Contains(key))
                {
                    continue;
                }

                // Empty string or 0 is a real, deliberate value; null is the only
                // "not available" sentinel.
                if (current.Data[key] is { } value)
                {
                    // The outermost exception with a key wins, because a property already present
                    // is not replaced.
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(key, value));
                }
            }
        }
    }
}
