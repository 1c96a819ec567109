/*
 * Immutable record of twelve independent boolean flags, compared by value because it is a
 * positional record.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

public sealed record AnalysisResponse(
    bool Seo,
    bool DuplicateContent,
    bool NearDuplicateContent,
    bool Readability,
    bool LinkAnalysis,
    bool ExternalUrls,
    bool Resources,
    bool Security,
    bool International,
    bool StructuredData,
    bool Technologies,
    bool SpellChecker);
