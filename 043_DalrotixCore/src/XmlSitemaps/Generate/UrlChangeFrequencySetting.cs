/*
 * Sources for a URL's sitemap change frequency: Last-Modified header, depth, or default.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.XmlSitemaps.Generate;

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlChangeFrequencySetting>))]
public enum UrlChangeFrequencySetting
{
    UseLastModifiedHeader,
    UseDepth,
    UseDefault
}
