namespace Dalrotix.Analysers.StructuredData.Parser.HtmlResolvers;

/// <summary>
/// Resolves an object value into a string representation, guided by a current rule.
/// </summary>
public interface IPropertyResolver
{
	string Name { get; }

	/// <summary>
	/// Returns null when no string can be produced for the value.
	/// </summary>
	string? Resolve(object objectValue);
}
