/*
 * Change-frequency values for generated XML sitemap URLs, from Always to Never, serialized as JSON
 * strings.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.XmlSitemaps.Generate;

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlChangeFrequency>))]
public enum UrlChangeFrequency
{
    Always,
    Hourly,
    Daily,
    Weekly,
    Monthly,
    Yearly,
    Never
}
