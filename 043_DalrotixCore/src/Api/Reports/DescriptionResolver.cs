using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Resolves the human-readable description for a single report. The description is resolved once
/// per report (not per hint) and does not depend on any sibling manifest.
/// </summary>
public sealed class DescriptionResolver
{
    /// <summary>
    /// Returns the manifest-supplied description if present, otherwise <c>null</c>.
    /// </summary>
    public string? Resolve(ReportManifest manifest)
    {
        // Whitespace-only descriptions collapse to null, so callers only see null or trimmed text.
        var description = manifest.Description?.Trim();
        return string.IsNullOrEmpty(description) ? null : description;
    }
}
