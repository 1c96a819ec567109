/*
 * Where a charset was declared. None is -1, so Head takes 0, HttpHeader 1 and both 2, and an
 * uninitialised field reads as Head, not None.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Html
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<CharSetLocation>))]
    public enum CharSetLocation
    {
        None = -1,
        Head,
        HttpHeader,
        HeadAndHttpHeader
    }
}
