namespace Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;

/// <summary>
/// An aggregated change hint (e.g. "5 new URLs have been added" or "12 URLs are missing").
/// </summary>
public sealed record LostAndFoundHintResponse(
    string UrlFilterId,
    string Title,
    string Type,
    string Severity,
    string Category,
    int RemainedCount,
    int AddedCount,
    int NewCount,
    int RemovedCount,
    int MissingCount,
    int CurrentTotal,
    int PreviousTotal,
    int NetChange,
    int TotalChange,
    string LearnMoreUrl
);
