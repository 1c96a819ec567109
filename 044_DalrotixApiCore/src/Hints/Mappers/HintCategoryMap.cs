using System.Text.RegularExpressions;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Maps Dalrotix section labels to stable API category tokens.
/// </summary>
public static partial class HintCategoryMap
{
    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonAlphanumericRegex();

    /// <summary>
    ///     Converts a section label such as <c>Directives &amp; Signals</c> to <c>directives_signals</c>.
    /// </summary>
    public static string ToApi(string? section)
    {
        if (string.IsNullOrWhiteSpace(section))
        {
            return string.Empty;
        }

        // Every run of characters that are not letters or digits becomes one underscore, and outer
        // underscores are trimmed. Lower-casing comes first so uppercase letters survive the
        // [^a-z0-9] match. For example, "Directives & Signals" becomes "directives_signals".
        var normalised = NonAlphanumericRegex()
            .Replace(section.Trim().ToLowerInvariant(), "_")
            .Trim('_');
        return normalised;
    }
}
