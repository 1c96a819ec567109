/*
 * Settings for SpellingChecker: ignore lists keyed by language or "all", the default language
 * ("en" unless set), and whether the document's own language is used.
 */
namespace Dalrotix.Analysers.SpellChecker;

public sealed class SpellingCheckerOptions
{
    public Dictionary<string, HashSet<string>>? GlobalIgnores { get; set; }
    public string LanguageCode { get; set; } = SpellingChecker.DefaultDictionaryLangCode;
    public bool UseHtmlDocumentLangForSpellings { get; set; }
}
