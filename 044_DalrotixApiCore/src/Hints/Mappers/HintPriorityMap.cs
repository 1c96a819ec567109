using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Maps Dalrotix <see cref="HintPriority" /> values to API wire values.
/// </summary>
public static class HintPriorityMap
{
    /// <summary>
    ///     Converts an internal priority value to API lowercase.
    /// </summary>
    public static string ToApi(HintPriority priority)
    {
        return priority switch
        {
            HintPriority.Low => "low",
            HintPriority.Medium => "medium",
            HintPriority.High => "high",
            _ => "low"
        };
    }
}
