/*
 * Which page value labels a node in a visualisation, serialized as JSON strings.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Visualisations;

[JsonConverter(typeof(JsonStringEnumMemberConverter<NodeLabel>))]
public enum NodeLabel
{
    Url,
    Title,
    HeaderOne,
    Directory,
    FileName
}
