/*
 * X-Frame-Options results. The enum is described by the header name, and each member by its
 * directive, DENY, SAMEORIGIN or ALLOW-FROM, or by Not Found and Invalid.
 */
using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Security;

[JsonConverter(typeof(JsonStringEnumMemberConverter<XFrameOptions>))]
[Description("X-Frame-Options")]
public enum XFrameOptions
{
    [Description("Not Found")]
    None,
    [Description("Invalid")]
    Invalid,
    [Description("DENY")]
    Deny,
    [Description("SAMEORIGIN")]
    SameOrigin,
    [Description("ALLOW-FROM")]
    AllowFrom
}
