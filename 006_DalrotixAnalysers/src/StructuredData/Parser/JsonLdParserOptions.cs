namespace Dalrotix.Analysers.StructuredData.Parser;

public ref struct JsonLdParserOptions
{
	/// <summary>
	/// The base URI for the JSON-LD parser.
	/// </summary>
	public ReadOnlySpan<char> BaseUri;

	/// <summary>
	/// Nothing here sets a default, so a struct made with default has zero and empty values.
	/// </summary>
	public long UrlHash;

	/// <summary>
	/// The optional template number for the JSON-LD parser.
	/// </summary>
	public long? TemplateNumber;
}
