using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Maps Dalrotix <see cref="HintWarningType" /> values to API wire values.
/// </summary>
public static class HintWarningTypeMap
{
    /// <summary>
    ///     Converts an internal warning type to the API lowercase string.
    /// </summary>
    public static string ToApi(HintWarningType warningType)
    {
        // Warning types not listed here fall back to "none". PotentialIssue uses snake_case on the
        // wire.
        return warningType switch
        {
            HintWarningType.None => "none",
            HintWarningType.Issue => "issue",
            HintWarningType.Advisory => "advisory",
            HintWarningType.Opportunity => "opportunity",
            HintWarningType.PotentialIssue => "potential_issue",
            HintWarningType.Insight => "insight",
            HintWarningType.Diagnostic => "diagnostic",
            _ => "none"
        };
    }
}
