using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.LostAndFound.Mappers;

/// <summary>
/// Helpers for mapping hint warning types.
/// </summary>
public static class LostAndFoundTypeMap
{
    /// <summary>
    /// The allowed API filter values for the <c>type</c> query parameter.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedValues = new HashSet<string>(StringComparer.Ordinal)
    {
        "hint",
        "insight",
    };

    /// <summary>
    /// Converts a warning type to the API wire value.
    /// </summary>
    /// <param name="warningType">The warning type.</param>
    /// <returns>The API type value.</returns>
    public static string ToApi(HintWarningType warningType)
        => warningType == HintWarningType.Insight ? "insight" : "hint";

    /// <summary>
    /// Determines whether a warning type matches an API filter value.
    /// </summary>
    /// <param name="warningType">The warning type.</param>
    /// <param name="filter">The API filter value, or <c>null</c> when unset.</param>
    /// <returns><c>true</c> when the warning type matches.</returns>
    public static bool Matches(HintWarningType warningType, string? filter)
        => filter is null || string.Equals(ToApi(warningType), filter, StringComparison.Ordinal);
}
