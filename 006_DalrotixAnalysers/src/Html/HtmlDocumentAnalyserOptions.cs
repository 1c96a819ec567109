namespace Dalrotix.Analysers.Html;

/// <summary>
/// Flags are read once when the analyser is built. CheckReadability, CheckDuplicateContent and
/// CheckImageAltText only take effect in Analyse when CheckSeoData is also true.
/// </summary>
public sealed class HtmlDocumentAnalyserOptions
{
	/// <summary>
	/// Gets or sets if duplicate content should be checked.
	/// </summary>
	public bool CheckDuplicateContent { get; set; }

	/// <summary>
	/// Gets or sets if similar content should be checked.
	/// </summary>
	public bool CheckSimilarContent { get; set; }

	/// <summary>
	/// Gets or sets if SEO data such as text, readability, duplicate content and images should be checked.
	/// </summary>
	public bool CheckSeoData { get; set; }

	/// <summary>
	/// Gets or sets if image alt text should be checked.
	/// </summary>
	public bool CheckImageAltText { get; set; }

	/// <summary>
	/// Gets or sets if readability score (text spread) has been enabled.
	/// </summary>
	public bool CheckReadability { get; set; }

	/// <summary>
	/// Gets or sets a List of Soft-404 error phrases.
	/// </summary>
	public List<string> Soft404Phrases { get; set; }

	/// <summary>
	/// Gets or sets the CSS selector used to extract the main content.
	/// </summary>
	public string ContentAreaCssSelector { get; set; }

	/// <summary>
	/// Gets or sets a single or comma-separated list of CSS selectors used to exclude content from body text extraction.
	/// </summary>
	public string ContentAreaExclusionCssSelector { get; set; }


	/// <summary>
	/// Gets or sets if spell checker is to be enabled.
	/// </summary>
	public bool CheckSpellings { get; set; }

	/// <summary>
	/// Gets or sets whether the <seealso cref="IHtmlDocument" /> language should be used for the spell check.
	/// </summary>
	public bool UseHtmlDocumentLangForSpellings { get; set; }

	/// <summary>
	/// Gets or sets the spell checker language code.
	/// </summary>
	public string SpellingsLanguageCode { get; set; }

	/// <summary>
	/// Gets or sets the spell checker dictionary directory path.
	/// </summary>
	public string SpellingDictionaryDirectoryPath { get; set; }

	/// <summary>
	/// Gets or sets the spell checker global ignore words.
	/// </summary>
	public Dictionary<string, HashSet<string>> SpellingGlobalIgnoresWords { get; set; }
}
