/*
 * Five sentiment levels, from VeryNegative (0) to VeryPositive (4).
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.Html;

[JsonConverter(typeof(JsonStringEnumMemberConverter<Sentiment>))]
public enum Sentiment
{
	VeryNegative = 0,
	Negative,
	Neutral,
	Positive,
	VeryPositive
}
