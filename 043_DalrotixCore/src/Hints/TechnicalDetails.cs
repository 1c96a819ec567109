/*
 * Describes how a hint is detected: analyzer, source file and line ranges, trigger condition, DOM
 * source, assignment method, processing order, related properties and valid values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints;

public sealed record TechnicalDetails
{
    /// <summary>
    /// JsonPropertyName fixes each camelCase name for System.Text.Json, so renaming a C# property
    /// leaves the JSON unchanged whatever naming policy the options set.
    /// </summary>
    [JsonPropertyName("analyzer")]
    public string Analyzer { get; set; }

    [JsonPropertyName("sourceFile")] 
    public string SourceFile { get; set; }

    [JsonPropertyName("detectionMethod")]
    public string DetectionMethod { get; set; }

    /// <summary>
    /// Line ranges are plain strings; no format is parsed or checked here.
    /// </summary>
    [JsonPropertyName("detectionLineRange")]
    public string DetectionLineRange { get; set; }

    [JsonPropertyName("triggerCondition")] 
    public string TriggerCondition { get; set; }

    [JsonPropertyName("domSource")] 
    public string DomSource { get; set; }

    [JsonPropertyName("assignmentMethod")] 
    public string AssignmentMethod { get; set; }

    [JsonPropertyName("assignmentLineRange")]
    public string AssignmentLineRange { get; set; }

    [JsonPropertyName("processingOrder")] 
    public List<string> ProcessingOrder { get; set; }

    [JsonPropertyName("relatedProperties")]
    public Dictionary<string, string> RelatedProperties { get; set; }

    [JsonPropertyName("validValues")] 
    public List<string> ValidValues { get; set; }
}
