/*
 * Immutable record of integer audit scores: overall SEO and site scores, then one score per
 * category.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

/// <summary>
/// Record equality compares every score by value.
/// </summary>
public sealed record AuditScoresResponse(
    int SeoScore,
    int SiteScore,
    int InternalUrls,
    int Indexability,
    int Redirects,
    int OnPage,
    int DuplicateContent,
    int Links,
    int Rendered,
    int Security,
    int Accessibility,
    int Performance,
    int MobileFriendly,
    int Social);
