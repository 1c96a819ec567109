/*
 * Ways a redirect can happen, serialized as JSON strings.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

[JsonConverter(typeof(JsonStringEnumMemberConverter<RedirectType>))]
public enum RedirectType
{
    None,
    HTTPHeader,
    /// <summary>
    /// Obsolete but kept, since removing it would renumber every later member.
    /// </summary>
    [Obsolete]
    JavaScript,
    MetaTagRefresh,
    HTTPHeaderRefresh,
    Javascript,
    Interstitial,
    Reload,
    Navigation,
    FormGetSubmission,
    FormPostSubmission,
    PageBlockInterstitial,
    Other,
    AnchorClick
}
