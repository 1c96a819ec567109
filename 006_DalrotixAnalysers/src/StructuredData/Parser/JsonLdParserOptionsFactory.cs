/*
 * Builds JSON-LD parser options from a page Uri, with its absolute form as BaseUri, plus the hash
 * and template number.
 */
namespace Dalrotix.Analysers.StructuredData.Parser;

public static class JsonLdParserOptionsFactory
{
	public static JsonLdParserOptions CreateOptions(Uri uri, long urlHash, long? templateNumber = default)
		=> new()
		{
			BaseUri = uri.AbsoluteUri.AsSpan(),
			UrlHash = urlHash,
			TemplateNumber = templateNumber
		};
}
