/*
 * State of a reciprocal AMP link: present, missing or broken, with Yes as the default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Amp
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<AmpReciprocalStatus>))]
    public enum AmpReciprocalStatus
    {
        Yes,
        Missing,
        Broken
    }
}
