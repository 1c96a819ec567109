/*
 * Seven reading-ease bands numbered 1 to 7, with zero meaning unknown.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.Html;

[JsonConverter(typeof(JsonStringEnumMemberConverter<FleschKincaidReadingEase>))]
public enum FleschKincaidReadingEase
{
	Unknown = 0,
	VeryDifficult = 1,
	Difficult,
	FairlyDifficult,
	Standard,
	FairlyEasy,
	Easy,
	VeryEasy
}
