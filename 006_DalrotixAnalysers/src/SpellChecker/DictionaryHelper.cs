/*
 * An empty class with no members that imports the Hunspell spelling library.
 */
using WeCantSpell.Hunspell;

namespace Dalrotix.Analysers.SpellChecker;

public class DictionaryHelper
{
}
