namespace Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;

/// <summary>
/// Sample URLs for a specific Lost & Found hint.
/// </summary>
public sealed record SampleLostAndFoundUrlsRequest(
    string AuditId,
    string? State = null,
    string? UrlFilterId = null
);
