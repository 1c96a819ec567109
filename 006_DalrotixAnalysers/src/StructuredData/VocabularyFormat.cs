/*
 * Structured data formats Microdata, JsonLD and Link, with fixed values 0 to 2.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.StructuredData;

[JsonConverter(typeof(JsonStringEnumMemberConverter<VocabularyFormat>))]
public enum VocabularyFormat
{
	Microdata = 0,
	JsonLD = 1,
	Link = 2
}
