namespace Dalrotix.Analysers.Robots.Tokenization;

public enum RobotsPageTokenType
{
	/// <summary>
	/// Value is 0, the default for any token that is not a delimiter or whitespace.
	/// </summary>
	Value = 0,
	/// <summary>
	/// Colon `:`
	/// </summary>
	DirectiveDelimiter = 1,
	/// <summary>
	/// Forward slash `/`
	/// </summary>
	FieldValueDelimiter = 2,
	/// <summary>
	/// Space.
	/// </summary>
	Whitespace = 3
}
