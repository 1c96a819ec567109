namespace Dalrotix.Analysers.SpellChecker;

// the wrapper code and headers (C format) can be found here
// https://github.com/WeCantSpell/WeCantSpell.Hunspell/tree/master/WeCantSpell.Hunspell/NativeMethods
// the regex to find that in the source is:
// : [ ]*(?:option|parameter:) \(([\w-,]+)\)
public interface IHunspell
{
	bool Spell(string word);
	List<string> Suggest(string word);
	void Free();
	/// <summary>
	/// Init loads the .aff and .dic files. Free and Dispose release what Init set up.
	/// </summary>
	void Init(string affFile, string dictFile);

	void Dispose();
}
