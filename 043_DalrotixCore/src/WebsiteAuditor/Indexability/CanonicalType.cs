/*
 * Kinds of canonical, next and previous signals, split by whether they came from a link tag, an
 * HTTP header or an anchor.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<CanonicalType>))]
    public enum CanonicalType
    {
        Link,
        HTTP,
        LinkNext,
        HTTPNext,
        LinkPrev,
        HTTPPrev,
        AnchorNext,
        AnchorPrev
    }
}
