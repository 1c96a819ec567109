/*
 * Holds one extracted value tied to a URL hash and a position index; the URL hash is serialized
 * through a custom JSON converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.ContentExtraction
{
    public class ExtractedContent
    {
        public long Id { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        public int Index { get; set; }
        public string Value { get; set; }
    }
}
