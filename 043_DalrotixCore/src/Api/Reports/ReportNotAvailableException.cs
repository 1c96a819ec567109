using System;

namespace Dalrotix.Core.Api.Reports;

/// <summary>
/// Thrown when the audit cannot supply a report — unknown slug, missing dataset, per-hint artifact
/// absent, etc.
/// </summary>
public sealed class ReportNotAvailableException : Exception
{
    public ReportNotAvailableException(string slug, string reason)
        : base($"Report '{slug}' is not available for this audit." + (string.IsNullOrEmpty(reason) ? string.Empty : " " + reason))
    {
        Slug = slug;
        Reason = reason;
    }

    public string Slug { get; }
    public string Reason { get; }
}
