/*
 * Persisted custom spelling dictionary; Words holds newline-separated entries, and LanguageCode
 * "all" marks a global dictionary.
 */
using Dalrotix.Common.Data;

namespace Dalrotix.Core.SpellCheck
{
    public sealed record CustomDictionary
    {
        public int Id { get; set; }
        public int Count { get; set; }
        public string Host { get; set; }
        public string LanguageCode { get; set; }
        public string Words { get; set; }
    }
}
