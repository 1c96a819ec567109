using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Maps Dalrotix.Core hint importance values to API severity strings.
/// </summary>
public static class HintSeverityMap
{
    /// <summary>
    ///     Set of severity strings that are accepted as filter values.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedFilterValues = new HashSet<string>(StringComparer.Ordinal)
    {
        "critical",
        "high",
        "medium",
        "low"
    };

    /// <summary>
    ///     Converts a Dalrotix.Core <see cref="HintImportance" /> to an API severity string.
    /// </summary>
    public static string ToApi(HintImportance importance)
    {
        // This output set is wider than AllowedFilterValues. "none" and "serious" can appear in
        // responses but cannot be requested as a severity filter.
        return importance switch
        {
            HintImportance.None => "none",
            HintImportance.Low => "low",
            HintImportance.Medium => "medium",
            HintImportance.High => "high",
            HintImportance.Critical => "critical",
            HintImportance.Serious => "serious",
            _ => "none"
        };
    }

    /// <summary>
    ///     Converts an API severity string to a Dalrotix.Core <see cref="HintImportance" />, or <c>null</c> if
    ///     the value is not a known severity string.
    /// </summary>
    public static HintImportance? FromApi(string? value)
    {
        // Only the four filterable severities map back. "none", "serious" and any other string
        // give null.
        return value switch
        {
            "critical" => HintImportance.Critical,
            "high" => HintImportance.High,
            "medium" => HintImportance.Medium,
            "low" => HintImportance.Low,
            _ => null
        };
    }
}
