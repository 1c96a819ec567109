namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

/// <summary>
/// Analysis options for a project update.
/// </summary>
public sealed record AnalysisInput(
    bool? Seo,
    bool? DuplicateContent,
    bool? NearDuplicateContent,
    bool? Readability,
    bool? LinkAnalysis,
    bool? ExternalUrls,
    bool? Resources,
    bool? Security,
    bool? International,
    bool? StructuredData,
    bool? Technologies,
    bool? SpellChecker);
