using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.StructuredData;

/// <summary>
/// Represents possible statuses of structured data.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<Status>))]
public enum Status
{
	/// <summary>
	/// Schema data has been found.
	/// </summary>
	SchemaFound = 0,

	/// <summary>
	/// Schema data hasn't been found.
	/// </summary>
	NoSchemaFound,

	/// <summary>
	/// No HTML has been found on the page, for example a JPG image.
	/// </summary>
	NoHtml
}
