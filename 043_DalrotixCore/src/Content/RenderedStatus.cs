/*
 * Rendered-content change states, serialised to JSON as strings by an enum-member converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Content
{
	[JsonConverter(typeof(JsonStringEnumMemberConverter<RenderedStatus>))]
	public enum RenderedStatus
	{
		NoChange,
		Created,
		Modified,
		Duplicated,
		Deleted
	}
}
