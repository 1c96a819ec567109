/*
 * Response records that summarize an audit as counts: hints by severity and category, and URLs by
 * origin, status class and indexability.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record HintsBreakdownResponse(
    int Total,
    int Critical,
    int High,
    int Medium,
    int Low,
    HintCategoryBreakdownResponse ByCategory);

/// <summary>
/// The JsonPropertyName attributes give these properties the JSON names "2xx" through "5xx",
/// because C# identifiers cannot begin with a digit.
/// </summary>
public sealed record StatusCodeBreakdownResponse(
    [property: JsonPropertyName("2xx")] int TwoXx,
    [property: JsonPropertyName("3xx")] int ThreeXx,
    [property: JsonPropertyName("4xx")] int FourXx,
    [property: JsonPropertyName("5xx")] int FiveXx);

public sealed record UrlBreakdownResponse(
    int Total,
    int Internal,
    int External,
    StatusCodeBreakdownResponse ByStatusCode,
    int Indexable,
    int NonIndexable);
