/*
 * Enumerates five exclusion reasons, converted for JSON via JsonStringEnumMemberConverter; their
 * implicit values run from zero to four in declaration order.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.ExcludedUrls;

[JsonConverter(typeof(JsonStringEnumMemberConverter<ExcludedUrlReason>))]
public enum ExcludedUrlReason
{
    InternalExclusionRule,
    OutsideStartUrlFolder,
    NotFoundInIncludedUrls,
    FoundInExcludedUrls,
    ExternalExclusionRule
}
