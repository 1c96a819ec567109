/*
 * JSON error body returned on failed inspections. When the response is application/json,
 * BuildFailedResult takes the first Details entry's Reason and falls back to Error.Message.
 */
using System;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.UrlInspect;

public sealed class UrlInspectionError
{
    public int Code { get; set; }
    public string? Message { get; set; }
    public string? Status { get; set; }
    public UrlInspectionErrorDetails[]? Details { get; set; }
}

public sealed class UrlInspectionErrorDetails
{
    // Google returns "@type" — serializer can't read that name directly
    [JsonPropertyName("@type")]
    public string? Type { get; set; }
    public string? Reason { get; set; }
}

public sealed class UrlInspectionErrorResponse
{
    public UrlInspectionError? Error { get; set; }
}
