using Dalrotix.Core.LostAndFound;

namespace Dalrotix.Api.Core.LostAndFound.Mappers;

/// <summary>
/// Helpers for mapping lost-and-found URL states.
/// </summary>
public static class LostAndFoundStateMap
{
    /// <summary>
    /// The allowed API filter values for the <c>state</c> query parameter.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedValues = new HashSet<string>(StringComparer.Ordinal)
    {
        "remained",
        "new",
        "missing",
    };

    /// <summary>
    /// Converts an internal state to the API wire value.
    /// </summary>
    /// <param name="state">The underlying lost and found state.</param>
    /// <returns>The API state value.</returns>
    public static string ToApi(LostAndFoundState state)
        => state switch
        {
            LostAndFoundState.Remained => "remained",
            LostAndFoundState.New => "new",
            LostAndFoundState.NotFound => "missing",
            _ => "remained",
        };

    /// <summary>
    /// Attempts to parse an API state value into an internal state.
    /// </summary>
    /// <param name="value">API value.</param>
    /// <returns>The internal state, or <see langword="null"/> when the value is unknown.</returns>
    public static LostAndFoundState? FromApi(string? value)
        => value switch
        {
            "remained" => LostAndFoundState.Remained,
            "new" => LostAndFoundState.New,
            "missing" => LostAndFoundState.NotFound,
            _ => null,
        };
}
