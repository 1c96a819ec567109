using System.ComponentModel.DataAnnotations;
using Dalrotix.Management.Abstractions.Cloud.Instance;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Cloud.CloudUpdate.Requests;

/// <summary>
/// Input for scheduling a version update. A null CloudLicenseType leaves the update unscoped by
/// license type.
/// </summary>
public class UpdateVersionRequest
{
    public CloudLicenseType? CloudLicenseType { get; set; }

    // Accepts: v1.2.3, 1.2.3, 9.12, 9.12.153, 9.12.153.1007, 1.0.0-beta.1, v1.2.3-alpha.2, etc.
    // Supports up to 4 numeric segments (major.minor.patch.build[-prerelease])
    // Pattern explanation:
    // ^v?                          - Optional 'v' prefix
    // \d{1,4}                      - First number (major version, 1-4 digits)
    // (\.\d{1,4}){0,3}             - Up to three further segments (minor, patch, build; 1-4 digits each)
    // (-?[a-zA-Z0-9]+              - Optional hyphen with alphanumeric prerelease tag
    public const string VersionRegexPattern = @"^v?\d{1,4}(\.\d{1,4}){0,3}(-?[a-zA-Z0-9]+(\.[\da-zA-Z0-9]+)?)?$";

    /// <summary>
    /// All three attributes must pass. The 50-character limit rejects long inputs that the pattern
    /// alone would allow.
    /// </summary>
    [Required(ErrorMessage = "Version is required")]
    [StringLength(50, MinimumLength = 1, ErrorMessage = "Version must be between 1 and 50 characters")]
    [RegularExpression(VersionRegexPattern, 
        ErrorMessage = "Version must follow semantic versioning format with up to 4 numeric segments (e.g., v1.2.3, 9.12.153.1007, 1.0.0-beta.1)")]
    public string Version { get; set; } = string.Empty;
    
    /// <summary>
    /// Only the exact lowercase words pass, so "Forced" is rejected. The 20-character limit is
    /// looser than the pattern, which already fixes the length.
    /// </summary>
    [Required(ErrorMessage = "UpdateType is required")]
    [RegularExpression("^(forced|maintenance)$", ErrorMessage = "UpdateType must be either 'forced' or 'maintenance'")]
    [StringLength(20, ErrorMessage = "UpdateType must not exceed 20 characters")]
    public string UpdateType { get; set; } = string.Empty;
}
