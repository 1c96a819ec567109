namespace Dalrotix.Core.Compliance;

/// <summary>
/// Result of compliance check
/// </summary>
public class ComplianceResult
{
    /// <summary>
    /// Whether the machine is compliant.
    /// </summary>
    public bool? IsCompliant { get; set; }

    /// <summary>
    /// Type of machine detected
    /// </summary>
    public MachineType MachineType { get; set; }

    /// <summary>
    /// Detected platform name
    /// </summary>
    public string DetectedPlatform { get; set; } = null!;

    /// <summary>
    /// Reason for non-compliance (if not compliant)
    /// </summary>
    public string? NonCompliantReason { get; set; }

    /// <summary>
    /// Error message (if detection failed)
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Confidence level of detection
    /// </summary>
    public DetectionConfidence Confidence { get; set; }

    /// <summary>
    /// Detection method used
    /// </summary>
    public string? DetectionMethod { get; set; }

    /// <summary>
    /// Additional diagnostic information
    /// </summary>
    public Dictionary<string, string>? DiagnosticData { get; set; }
}
