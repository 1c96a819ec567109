/*
 * Holds an optional display name and code for one dictionary.
 */
namespace Dalrotix.Analysers.SpellChecker.Dictionaries;

public class Dictionary
{
    public string? Name { get; set; }
    public string? Code { get; set; }
}
