using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
	/// <summary>
	/// Defines properties which can be used to distinguish a Hint with data from an Insight.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumMemberConverter<HintType>))]
	public enum HintType
	{
		/// <summary>
		/// Hint is the default (0) when a value is never assigned.
		/// </summary>
		Hint,
		ChildHint,
		Insight,
		Filter,
		Binned
	}
}
