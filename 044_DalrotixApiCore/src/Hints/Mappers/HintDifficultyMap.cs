using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Maps Dalrotix <see cref="HintDifficulty" /> values to API wire values.
/// </summary>
public static class HintDifficultyMap
{
    /// <summary>
    ///     Converts an internal difficulty value to API lowercase.
    /// </summary>
    public static string ToApi(HintDifficulty difficulty)
    {
        return difficulty switch
        {
            HintDifficulty.Easy => "easy",
            HintDifficulty.Moderate => "moderate",
            HintDifficulty.Hard => "hard",
            _ => "easy"
        };
    }
}
