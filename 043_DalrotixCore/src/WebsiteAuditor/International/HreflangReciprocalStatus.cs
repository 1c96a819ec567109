/*
 * How far hreflang alternates link back: not applicable, missing, all reciprocate or some
 * reciprocate.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.International
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<HreflangReciprocalStatus>))]
    public enum HreflangReciprocalStatus
    {
        NotApplicable,
        Missing,
        AllReciprocate,
        SomeReciprocate
    }
}
