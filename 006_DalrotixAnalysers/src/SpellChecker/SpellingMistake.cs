/*
 * One misspelled word with its occurrence count, the page part where it was found, its language
 * and a comma-joined suggestion string. SpellingChecker creates it with Count 1 and raises Count
 * on repeats within one location.
 */
namespace Dalrotix.Analysers.SpellChecker;

public record SpellingMistake
{
    public int Count { get; set; }
    public string Word { get; set; }
    public SpellingLocation Location { get; set; }
    public string Suggestions { get; set; }
    public string LanguageCode { get; set; }

    public SpellingMistake()
    {
    }

    public SpellingMistake(string word)
    {
        Count = 1;
        Word = word;
    }

    public SpellingMistake(string word, IEnumerable<string> suggestions)
    {
        Count = 1;
        Word = word;

        // A null suggestion sequence leaves Suggestions null rather than empty.
        if (suggestions != null)
        {
            Suggestions = string.Join(",", suggestions);
        }
    }
}
