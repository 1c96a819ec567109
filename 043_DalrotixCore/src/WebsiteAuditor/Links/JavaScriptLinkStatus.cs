/*
 * Whether JavaScript touched a link: not at all, created it, or modified it.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Links;

[System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumMemberConverter<JavaScriptLinkStatus>))]
public enum JavaScriptLinkStatus
{
    No,
    Created,
    Modified
}
