namespace Dalrotix.Api.Abstractions.V1.Hints.Responses;

/// <summary>Represents a single URL in a hint's /urls response.</summary>
public sealed record HintUrlResponse(string Url);
