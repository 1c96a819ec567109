namespace Dalrotix.Analysers.Robots;

public interface IRobotsPageDefinitionParser
{
	/// <summary>
	/// Creates a robots page definition from an enumerable of rules.
	/// </summary>
	/// <param name="rules">An <see cref="IEnumerable{T}"/> parameter to produce a <see cref="RobotsPageDefinition"/> from.</param>
	/// <returns>A new instance of the <see cref="RobotsPageDefinition"/>.</returns>
	RobotsPageDefinition FromRules(IEnumerable<string> rules);
}
