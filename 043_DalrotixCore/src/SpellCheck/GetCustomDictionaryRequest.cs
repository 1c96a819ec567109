/*
 * Identifies which custom dictionary to fetch, by host and language code.
 */
namespace Dalrotix.Core.SpellCheck
{
    public class GetCustomDictionaryRequest
    {
        public string Host { get; set; }
        public string LanguageCode { get; set; }
    }
}
