using System.Diagnostics;
using OpenTelemetry;
using Dalrotix.Monitoring.ClientGeo;
using Dalrotix.Monitoring.CorrelationId;

namespace Dalrotix.Monitoring.OpenTelemetry;

/// <summary>
/// The one allow-list every telemetry signal passes through before leaving the process.
///
/// Three attribute families reach this SDK: ASP.NET Core's HTTP server spans (raw paths and
/// query arguments), HttpClient's client spans (caller-supplied targets and credentialed
/// URLs), and the pipeline events Dalrotix records itself. Throwing the first two away
/// wholesale would gut tracing, so instead the three of them are put on a shared allow-list:
/// one bounded vocabulary, and nothing outside it survives.
///
/// Anything that is a per-resource value, a UUID, or a raw URL is absent, because once a
/// label carries tenant data it cannot be removed from the account's history. The
/// authoritative definition of each value is DalrotixAttributes.
///
/// The filter is one-way and runs in OnEnd, immediately before an exporter sees the
/// activity. Overwriting Activity.DisplayName is what keeps the unavoidable per-request
/// metric instruments to a handful of series - OpenTelemetry derives those instruments from
/// the span name itself, so a span called `GET /110/2049230-xxx` would otherwise mint a
/// fresh `span_name` label value for every request.
/// </summary>
public sealed class TelemetryAttributePolicy : BaseProcessor<Activity>
{
    /// <summary>
    /// Operation names the caller registered; only these survive as span names or as the
    /// "operation" tag, compared ordinally so case variants are dropped.
    /// </summary>
    private readonly HashSet<string> _operationNames;

    /// <summary>
    /// Metric tag names shared by the instruments that carry them.
    /// </summary>
    internal static readonly string[] MetricTagKeys = [.. DalrotixAttributes.MetricLabels];

    internal static readonly string[] HttpServerDurationTagKeys =
        [.. DalrotixAttributes.MetricLabels, .. DalrotixAttributes.HttpServerDurationLabels];

    /// <summary>
    /// Every attribute any span may carry: the identity attributes plus the bounded ones.
    /// </summary>
    internal static readonly IReadOnlySet<string> SpanTagKeys = new HashSet<string>(
        DalrotixAttributes.IdentitySpanAttributes.Concat(DalrotixAttributes.BoundedSpanAttributes),
        StringComparer.Ordinal);

    private static readonly HashSet<string> IdentityKeys =
        new(DalrotixAttributes.IdentitySpanAttributes, StringComparer.Ordinal);

    public TelemetryAttributePolicy(IEnumerable<string> operationNames)
    {
        _operationNames = new HashSet<string>(operationNames, StringComparer.Ordinal);
    }

    public override void OnEnd(Activity activity)
    {
        // Any span name outside the registered set collapses to one of three fixed names, so the
        // name never carries a path or argument.
        activity.DisplayName = activity.DisplayName switch
        {
            var name when _operationNames.Contains(name) => name,
            _ when activity.Kind == ActivityKind.Server => "HTTP request",
            _ when activity.Kind == ActivityKind.Client => "HTTP client",
            _ => "operation"
        };

        // Copied first because SetTag with null removes the tag, which would otherwise change the
        // collection being enumerated.
        foreach (var tag in activity.TagObjects.ToArray())
        {
            if (!AllowedSpanTag(tag.Key, tag.Value, activity))
            {
                activity.SetTag(tag.Key, null);
            }
        }

        // Re-setting the status drops its description, which can carry an exception
        // message; only the status code survives.
        activity.SetStatus(activity.Status);

        // Event names and attributes are free text that cannot meet the allow-list, so each
        // event is replaced with one envelope that keeps only its timestamp.
        foreach (ref var publicEvent in activity.EnumerateEvents())
        {
            publicEvent = new ActivityEvent("event", publicEvent.Timestamp);
        }

        foreach (ref var link in activity.EnumerateLinks())
        {
            // Rebuilt with a null trace state so a linked context's vendor state is not exported;
            // trace id, span id, flags and remoteness are kept.
            link = new ActivityLink(new ActivityContext(
                link.Context.TraceId,
                link.Context.SpanId,
                link.Context.TraceFlags,
                null,
                link.Context.IsRemote));
        }

        // The activity's own trace state is cleared for the same reason as the links'.
        activity.TraceStateString = string.Empty;
    }

    private bool AllowedSpanTag(string key, object? value, Activity activity)
    {
        // A null value or a key outside the allow-list is always removed, whatever its checks
        // below would say.
        if (value == null || !SpanTagKeys.Contains(key))
        {
            return false;
        }

        if (key == "pyroscope.profile.id")
        {
            // Kept only when it equals this span's own W3C span id as hex, so it cannot carry any
            // other value.
            return activity.IdFormat == ActivityIdFormat.W3C
                   && activity.TraceId != default
                   && activity.SpanId != default
                   && value is string profileId
                   && string.Equals(profileId, activity.SpanId.ToHexString(), StringComparison.Ordinal);
        }

        if (key == "operation")
        {
            return value is string operation && _operationNames.Contains(operation);
        }

        if (key == "http.request.method")
        {
            return value is "GET" or "PUT" or "POST" or "HEAD" or "DELETE" or "_OTHER" or "PATCH" or "OPTIONS";
        }

        if (key == "http.response.status_code")
        {
            // An int outside 100 to 599 is dropped, and so is a status boxed as any other numeric
            // type.
            return value is int status and >= 100 and <= 599;
        }

        if (key == "outcome")
        {
            return value is string and { } outcome && DalrotixAttributes.Outcomes.Contains(outcome);
        }

        // Checking only the shape keeps the list of error types open without letting an
        // exception message survive here.
        if (key == "error.type")
        {
            // Example: "System.InvalidOperationException" passes; anything with a space, colon or
            // quote fails, so a message cannot pass as a type.
            return value is string and { Length: > 0 and <= 128 } errorType
                   && errorType.All(character => char.IsAsciiLetterOrDigit(character)
                                                 || character is '_' or '+' or '.' or '`');
        }

        // The pipeline's phase list grows without a code change here, so a closed-set
        // check cannot be used for it.
        if (key == "audit.phase")
        {
            // Example: "CrawlProcess" passes; the value must start upper-case, end in "Process",
            // be at most 64 characters and hold letters and digits only.
            return value is string and { Length: > 7 and <= 64 } phase
                   && char.IsAsciiLetterUpper(phase[0])
                   && phase.EndsWith("Process", StringComparison.Ordinal)
                   && phase.All(char.IsAsciiLetterOrDigit);
        }

        // A principal id is kept only when it has the exact shape the application issues.
        if (key == "dalrotix.principal.id" && value is string principalId
            && principalId.Length == 22
            && principalId.All(character => char.IsAsciiLetterOrDigit(character)
                                           || character is '-' or '~'))
        {
            return true;
        }

        if (key == "dalrotix.principal.kind")
        {
            return value is "user" or "service";
        }

        if (key == "geo.country.iso_code")
        {
            return value is string country && ClientCountry.IsValid(country);
        }

        // Positive rather than merely non-negative, because "retried 0 times" is not
        // information anyone has asked for.
        if (key == "dalrotix.attempt.number")
        {
            // Both int and long are accepted, since the tag may be boxed either way; zero and
            // negatives are dropped.
            return value is int attempt and > 0 || value is long longAttempt and > 0;
        }

        // Request/response correlation identifiers. A value that fails the shape check does
        // not survive: a forged or oversized header must not become a span attribute.
        if (IdentityKeys.Contains(key))
        {
            return value is string correlationId && RequestCorrelationContext.IsValid(correlationId);
        }

        // Keys on the allow-list with no rule of their own, or a principal id of the wrong shape,
        // end here and are removed.
        return false;
    }

    /// <summary>
    /// Whether a request to <paramref name="path"/> is noise not worth tracing.
    /// </summary>
    internal static bool IsNoise(string path) => ServiceHttpContextPolicy.IsNoise(path);
}
