/*
 * X-XSS-Protection results, described by the header name. The members run from Not Found and
 * Invalid through Disabled and Enabled to enabled with block or with report.
 */
using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Security;

[JsonConverter(typeof(JsonStringEnumMemberConverter<XssProtection>))]
[Description("X-XSS-Protection")]
public enum XssProtection
{
    [Description("Not Found")]
    None,
    [Description("Invalid")]
    Invalid,
    [Description("Disabled")]
    Disabled,
    [Description("Enabled")]
    Enabled,
    [Description("Enabled and Blocked")]
    EnabledAndBlocked,
    [Description("Enabled and Report")]
    EnabledAndReport
}
