/*
 * Redirect states of a URL, including protocol or host changes and loops, serialized as JSON
 * strings.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

[JsonConverter(typeof(JsonStringEnumMemberConverter<RedirectStatus>))]
public enum RedirectStatus
{
    No,
    Yes,
    ProtocolChanged,
    NonHttpProtocol,
    RedirectLoop,
    HostChanged,
    RedirectChainLoop
}
