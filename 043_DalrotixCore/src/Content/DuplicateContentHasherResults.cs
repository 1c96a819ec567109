/*
 * Carries the hash values computed for one page's content. The two long hashes and the optional
 * SimHash are serialized through custom JSON converters, while MinHash is already a string.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Content
{
    public class DuplicateContentHasherResults
    {
        [JsonConverter(typeof(LongToStringConverter))]
        public long HtmlTextHash { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long BodyTextHash { get; set; }

        [JsonConverter(typeof(NullableLongToStringConverter))]
        public long? SimHash { get; set; }

        public string MinHash { get; set; }
    }
}
