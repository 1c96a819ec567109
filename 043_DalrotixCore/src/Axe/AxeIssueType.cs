/*
 * Axe issue categories, serialised to JSON as strings by an enum-member converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Axe;

[JsonConverter(typeof(JsonStringEnumMemberConverter<AxeIssueType>))]
public enum AxeIssueType
{
	None,
	Failure,
	NeedsReview,
	FailureAndNeedsReview
}
