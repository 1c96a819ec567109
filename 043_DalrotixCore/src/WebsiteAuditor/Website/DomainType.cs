/*
 * Three domain kinds declared on one line; Root is the zero default.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Website;

[JsonConverter(typeof(JsonStringEnumMemberConverter<DomainType>))]
public enum DomainType
{
    Root, SubDomain, WWW
}
