namespace Dalrotix.Api.Core.LostAndFound.Mappers;

/// <summary>
/// Helpers for mapping internal lost-and-found category values to the API wire format.
/// </summary>
public static class LostAndFoundCategoryMap
{
    /// <summary>
    /// Converts an internal section name to the API category value.
    /// </summary>
    /// <param name="section">The internal section name.</param>
    /// <returns>A lower-case snake_case category.</returns>
    public static string ToApi(string? section)
    {
        if (string.IsNullOrEmpty(section))
        {
            // Null or empty input gives an empty category rather than null.
            return string.Empty;
        }

        // Example: " On-Page Links " becomes "on_page_links"; inner runs of spaces each become an
        // underscore.
        return section.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
    }
}
