namespace Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;

/// <summary>
/// A single URL change entry tracked by Lost & Found, with its current state.
/// </summary>
public sealed record LostAndFoundUrlResponse(
    string Url,
    string UrlHash,
    string State
);
