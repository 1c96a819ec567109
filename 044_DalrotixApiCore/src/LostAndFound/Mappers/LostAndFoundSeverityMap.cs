using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.LostAndFound.Mappers;

/// <summary>
/// Helpers for mapping importance and warning type to the API severity value.
/// </summary>
public static class LostAndFoundSeverityMap
{
    /// <summary>
    /// Converts an importance to the API wire value.
    /// </summary>
    /// <param name="warningType">The internal warning type.</param>
    /// <param name="importance">The internal importance.</param>
    /// <returns>The API severity value.</returns>
    public static string ToApi(HintWarningType warningType, HintImportance importance)
    {
        // Insights always report "investigate", whatever their importance.
        if (warningType == HintWarningType.Insight)
        {
            return "investigate";
        }

        // Unrecognised importance values fall back to "none", the same as None.
        return importance switch
        {
            HintImportance.None => "none",
            HintImportance.Low => "low",
            HintImportance.Medium => "medium",
            HintImportance.High => "high",
            HintImportance.Critical => "critical",
            HintImportance.Serious => "serious",
            _ => "none",
        };
    }
}
