/*
 * Where a document compatibility mode was declared, with explicit values 0 to 2 and no none
 * member, so the default is Head.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Html
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<DocumentCompatibilityModeLocation>))]
    public enum DocumentCompatibilityModeLocation
    {
        Head = 0,
        HttpHeader = 1,
        HeadAndHttpHeader = 2
    }
}
