/*
 * Three-level priority with explicit values 0 to 2, running from Low to High.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
	[JsonConverter(typeof(JsonStringEnumMemberConverter<HintPriority>))]
	public enum HintPriority
	{
		Low = 0,
		Medium = 1,
		High = 2,
	}
}
