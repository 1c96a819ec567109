/*
 * Record holding thirteen non-nullable integer fields, one for each named hint category.
 */
namespace Dalrotix.Api.Abstractions.V1.Audits.Responses;

public sealed record HintCategoryBreakdownResponse(
    int InternalUrls,
    int Indexability,
    int Redirects,
    int OnPage,
    int DuplicateContent,
    int Links,
    int Rendered,
    int Security,
    int Performance,
    int MobileFriendly,
    int Accessibility,
    int XmlSitemaps,
    int Social);
