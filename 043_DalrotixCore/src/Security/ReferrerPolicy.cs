/*
 * Referrer-Policy values. Each member carries a Description holding its header token as written,
 * such as no-referrer, while None is described as Not Found and Invalid as Invalid. The
 * Description text is only reachable by reflection and stays fixed if a member is renamed.
 */
using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Security
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ReferrerPolicy>))] 
    public enum ReferrerPolicy
    {
        [Description("Not Found")]
        None,
        [Description("Invalid")]
        Invalid,
        [Description("no-referrer")]
        NoReferrer,
        [Description("no-referrer-when-downgrade")]
        NoReferrerWhenDowngrade,
        [Description("origin")]
        Origin,
        [Description("origin-when-cross-origin")]
        OriginWhenCrossOrigin,
        [Description("same-origin")]
        SameOrigin,
        [Description("strict-origin")]
        StrictOrigin,
        [Description("strict-origin-when-cross-origin")]
        StrictOriginWhenCrossOrigin,
        [Description("unsafe-url")]
        UnsafeUrl
    }
}
