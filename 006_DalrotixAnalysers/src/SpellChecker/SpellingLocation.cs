using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.SpellChecker;

/// <summary>
/// For page analysers that perform spell checking, describes of the three page parts supported. Note that the elements relied upon to produce this information may differ between the built-in analyser and imported projects.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<SpellingLocation>))]
public enum SpellingLocation
{
	/// <summary>
	/// Indicates the spelling error was found within the page title text. (`&lt;title&gt;` Element).
	/// </summary>
	PageTitle = 0,

	/// <summary>
	/// Indicates the spelling error was found within the page meta description. (`&lt;meta&gt;` Element).
	/// </summary>
	MetaDescription,

	/// <summary>
	/// Indicates the spelling error was found within the body of the page. (`&lt;body&gt;` Element)
	/// </summary>
	PageBody
}
