/*
 * Three hreflang site types; None is declared first, so it is the default zero value.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.Extensions;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.International;

[JsonConverter(typeof(JsonStringEnumMemberConverter<HreflangSiteType>))]
public enum HreflangSiteType
{
    None,
    Folder,
    Domain
}
