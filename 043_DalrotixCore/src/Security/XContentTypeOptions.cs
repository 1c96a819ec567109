/*
 * X-Content-Type-Options results. The enum itself is described by the header name, and its members
 * by Not Found, Invalid or nosniff.
 */
using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Security
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<XContentTypeOptions>))]
    [Description("X-Content-Type-Options")]
    public enum XContentTypeOptions
    {
        [Description("Not Found")]
        None,
        [Description("Invalid")]
        Invalid,
        [Description("nosniff")]
        Nosniff
    }
}
