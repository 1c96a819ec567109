/*
 * Builds the API hint response from one core hint. Code, severity, category, warning type,
 * priority and URL scope each go through their own mapper, so the wire strings come from those
 * maps only.
 */
using System.Net;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Core.Hints;

namespace Dalrotix.Api.Core.Hints.Mappers;

/// <summary>
///     Adapter from Dalrotix.Core <see cref="Hint" /> to the API <see cref="HintResponse" />.
/// </summary>
public static class HintMapper
{
    /// <summary>
    /// auditId is copied into the response as given; HintService.List passes the request's id for
    /// each hint on the page.
    /// </summary>
    public static HintResponse ToResponse(this Hint hint, string auditId)
    {
        // A null title becomes empty and other titles are HTML-decoded, e.g. "A &amp; B" becomes
        // "A & B"; a null or empty knowledge-base URL is sent as null.
        return new HintResponse(
            HintCodeMap.ToApi(hint.Id),
            auditId,
            hint.Title is null ? string.Empty : WebUtility.HtmlDecode(hint.Title),
            hint.Description,
            HintSeverityMap.ToApi(hint.Importance),
            HintCategoryMap.ToApi(hint.Section),
            HintWarningTypeMap.ToApi(hint.WarningType),
            HintPriorityMap.ToApi(hint.Priority),
            hint.Coverage,
            hint.Urls,
            hint.UrlsChange,
            hint.IndexableUrls,
            hint.NotIndexableUrls,
            hint.NotIndexableUrlsChange,
            hint.PreviousUrls,
            hint.PreviousIndexableUrls,
            hint.PreviousNotIndexableUrls,
            HintUrlTypeMap.ToApi(hint.UrlTypes),
            string.IsNullOrEmpty(hint.KnowledgeBaseUrl) ? null : hint.KnowledgeBaseUrl);
    }
}
