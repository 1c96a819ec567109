/*
 * Carries the language code and word to add to a dictionary.
 */
namespace Dalrotix.Core.SpellCheck
{
    public class AddDictionaryWordRequest
    {
        public string LanguageCode { get; set; }
        public string Word { get; set; }
    }
}
