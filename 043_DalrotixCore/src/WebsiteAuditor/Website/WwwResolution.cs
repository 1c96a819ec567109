/*
 * How a site treats its www form: no result, a correct redirect, or a duplicate served with status
 * 200.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Website;

[JsonConverter(typeof(JsonStringEnumMemberConverter<WwwResolution>))]
public enum WwwResolution
{
    None,
    RedirectsCorrectly,
    ReturnsDuplicateWith200StatusCode
}
