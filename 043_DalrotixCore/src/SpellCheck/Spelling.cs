/*
 * Stores one misspelt word found on a crawled page, with its count, location, suggestions,
 * language and ignored flag. UrlHash is serialized through LongToStringConverter, and Url is
 * marked MigrationIgnore.
 */
using Dalrotix.Analysers.SpellChecker;
using Dalrotix.Common.Data;
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.SpellCheck
{
    public sealed record Spelling
    {
        public long Id { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }
        public int Count { get; set; }
        public string Word { get; set; }
        public SpellingLocation Location { get; set; }
        public string Suggestions { get; set; }
        public string LanguageCode { get; set; }

        [MigrationIgnore]
        public string Url { get; set; }
        public bool Ignored { get; set; }
    }
}
