/*
 * Shape of an inspection outcome: the deserialized response body plus status fields set by the
 * client. UrlInspectionApiClient fills InspectionResult from a successful body and sets Status,
 * HttpStatusCode and, on failure, Error. Nested classes mirror the JSON sections, and enum-typed
 * fields are read by name through the client's string-enum converter.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.UrlInspect;

public class UrlInspectionResult
{
    /// <summary>
    /// Null on Disposed, QuotaExceeded and Failed results, since only successful responses are
    /// deserialized into this type.
    /// </summary>
    [JsonPropertyName("inspectionResult")] public InspectionResult? InspectionResult { get; set; }
    
    /// <summary>
    /// Set by the client after deserialization, not read from the body.
    /// </summary>
    public UrlInspectFetchStatus Status { get; set; }
    public HttpStatusCode HttpStatusCode { get; set; }
    /// <summary>
    /// Filled only on error responses, from the first error detail's Reason or else the error
    /// Message.
    /// </summary>
    public string? Error { get; set; }
    
    public string? Raw { get; set; }
}

public class InspectionResult
{
    [JsonPropertyName("inspectionResultLink")]
    public string? InspectionResultLink { get; set; }

    [JsonPropertyName("richResultsResult")]
    public RichResultsResult? RichResultsResult { get; set; }

    [JsonPropertyName("mobileUsabilityResult")]
    public MobileUsabilityResult? MobileUsabilityResult { get; set; }

    [JsonPropertyName("indexStatusResult")]
    public IndexStatusResult? IndexStatusResult { get; set; }

    [JsonPropertyName("ampInspectionResult")]
    public AmpInspectionResult? AmpInspectionResult { get; set; }
}

public class MobileUsabilityResult
{
    [JsonPropertyName("verdict")]
    public UrlInspectVerdict Verdict { get; set; }
    
    [JsonPropertyName("issues")]
    public MobileUsabilityIssue[]? Issues { get; set; }
}

public class MobileUsabilityIssue
{
    [JsonPropertyName("issueType")]
    public UrlInspectMobileUsabilityIssueType IssueType { get; set; }
    
    [JsonPropertyName("severity")]
    public UrlInspectSeverity Severity { get; set; }
}

public class AmpInspectionResult
{
    [JsonPropertyName("verdict")]
    public UrlInspectVerdict Verdict { get; set; }
}

public class RichResultsResult
{
    [JsonPropertyName("verdict")]
    public UrlInspectVerdict Verdict { get; set; }
    
    [JsonPropertyName("detectedItems")]
    public RichResultsDetectedItems[]? DetectedItems { get; set; }
}

public class RichResultsDetectedItems
{
    [JsonPropertyName("items")]
    public RichResultsDetectedItem[]? items { get; set; }
    
    [JsonPropertyName("richResultType")]
    public string? RichResultType { get; set; }
}

public class RichResultsDetectedItem
{
    [JsonPropertyName("issues")]
    public RichResultsIssue[]? issues { get; set; }

    [JsonPropertyName("name")]
    public string? name { get; set; }
}

public class RichResultsIssue
{
    [JsonPropertyName("issueMessage")]
    public string? IssueMessage { get; set; }

    [JsonPropertyName("severity")]
    public UrlInspectSeverity Severity { get; set; }
}
