/*
 * Subresource integrity policy values, described by their directive text: style, script, or style
 * script for both, plus None described as Not Found and Invalid.
 */
using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Security
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<SubresourceIntegrityContentSecurityPolicy>))]
    public enum SubresourceIntegrityContentSecurityPolicy
    {
        [Description("Not Found")]
        None,
        [Description("Invalid")]
        Invalid,
        [Description("style")]
        Style,
        [Description("script")]
        Script,
        [Description("style script")]
        StyleAndScript,
    }
}
