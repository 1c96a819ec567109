/*
 * Compression algorithms for stored HTML data: BZip2, the zero default, or Brotli.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.HtmlData;

[JsonConverter(typeof(JsonStringEnumMemberConverter<CompressionType>))]
public enum CompressionType
{
    BZip2,
    Brotli
}
