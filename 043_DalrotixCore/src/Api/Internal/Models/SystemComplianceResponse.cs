namespace Dalrotix.Core.Api.Internal.Models;

/// <summary>
/// IsCompliant is nullable so that "not determined" can be told apart from false. A fresh instance
/// still reports the machine type "Unknown" and the confidence "Low".
/// </summary>
public sealed class SystemComplianceResponse
{
    /// <summary>
    ///     Gets or sets a value indicating whether the system is compliant.
    /// </summary>
    public bool? IsCompliant { get; set; }

    /// <summary>
    ///     Gets or sets the detected platform.
    /// </summary>
    public string DetectedPlatform { get; set; }

    /// <summary>
    ///     Gets or sets the machine type, defaulting to "Unknown".
    /// </summary>
    public string MachineType { get; set; } = "Unknown";

    /// <summary>
    ///     Gets or sets the reason if the system is not compliant.
    /// </summary>
    public string NonCompliantReason { get; set; }

    /// <summary>
    ///     Gets or sets an error message if an exception occurs during the check.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    ///     Gets or sets the detection method used.
    /// </summary>
    public string DetectionMethod { get; set; }

    /// <summary>
    ///     Gets or sets the confidence level of the detection.
    /// </summary>
    public string Confidence { get; set; } = "Low";
}
