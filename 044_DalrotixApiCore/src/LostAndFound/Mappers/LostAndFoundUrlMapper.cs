using System.Globalization;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;
using Dalrotix.Core.LostAndFound;

namespace Dalrotix.Api.Core.LostAndFound.Mappers;

/// <summary>
/// Mapper for lost-and-found URL rows.
/// </summary>
public static class LostAndFoundUrlMapper
{
    /// <summary>
    /// Converts an internal URL row to the API response record.
    /// </summary>
    /// <param name="url">The internal row.</param>
    /// <returns>The response row.</returns>
    public static LostAndFoundUrlResponse ToResponse(LostAndFoundUrl url)
    {
        var state = LostAndFoundStateMap.ToApi(url.LostAndFoundState);

        // Rows with no match in the previous audit carry no URL identifier, so their hash is not
        // exposed.
        string? urlId = url.LostAndFoundState == LostAndFoundState.NotFound
            ? null
            : url.UriHash.ToString(CultureInfo.InvariantCulture);

        return new LostAndFoundUrlResponse(
            Url: url.Url,
            UrlHash: urlId,
            State: state);
    }
}
