using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Api.Core.Audits.Mappers;

/// <summary>
/// The API's column-discovery scopes (all, internal, external, resource) and the report URL scope
/// each one reads.
/// </summary>
public static class ColumnScopeMap
{
    public static readonly IReadOnlySet<string> AllowedValues = new HashSet<string>(StringComparer.Ordinal)
    {
        "all", "internal", "external", "resource",
    };

    /// <summary>
    /// A missing scope reads all URLs; the validator has already refused any other value.
    /// </summary>
    public static ReportUrlScope ToReportUrlScope(string? scope) => scope?.ToLowerInvariant() switch
    {
        "internal" => ReportUrlScope.Internal,
        "external" => ReportUrlScope.External,
        "resource" => ReportUrlScope.Resource,
        _ => ReportUrlScope.All,
    };
}
