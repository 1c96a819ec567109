using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.StructuredData.Validation;

/// <summary>
/// Represents possible structured data constraint.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<ValidationConstraint>))]
public enum ValidationConstraint
{
	/// <summary>
	/// No statistics has been found for the structured data.
	/// </summary>
	None = 0,

	/// <summary>
	/// All required fields required by Google.
	/// </summary>
	Required,

	/// <summary>
	/// These values rise in strictness, with None at 0, then Required, then Recommended.
	/// </summary>
	Recommended
}
