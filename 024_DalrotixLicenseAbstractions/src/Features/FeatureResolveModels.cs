using System;
using System.Collections.Generic;

namespace Dalrotix.License.Abstractions.Features;

/// <summary>Client -> server <c>POST /public/features/resolve</c> request body. Online contract - server is authoritative.</summary>
public class ResolveFeaturesRequest
{
    /// <summary>GrowthBook attribute id (our user id).</summary>
    public string? UserId { get; set; }

    /// <summary>Environment name (e.g. "development"/"production").</summary>
    public string? Environment { get; set; }

    /// <summary>Optional allow-list of flag keys; null or empty returns every flag the evaluator knows.</summary>
    public string[] FlagKeys { get; set; } = Array.Empty<string>();
}

/// <summary>Server -> client response: flag key -> resolved boolean, plus when the server resolved it. Ephemeral (re-resolved per session, never persisted).</summary>
public class ResolveFeaturesResponse
{
    /// <summary>Keyed by flag key, compared ordinally (case-sensitive).</summary>
    public Dictionary<string, bool> Flags { get; set; } = new(StringComparer.Ordinal);

    /// <summary>When the server resolved these flags.</summary>
    public DateTimeOffset ResolvedAt { get; set; }
}
