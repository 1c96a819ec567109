using System.Text.Json.Serialization;
using Dalrotix.Common.Logging;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Analysers.StructuredData.Parser;
/// <summary>
/// This should be treated like a struct, but does not qualify to be defined as one because the object is too big.
/// Do not change the public properties after creation - they will not be re-persisted.
/// </summary>
public sealed class MicrodataParserOptions
{
	public Uri Uri { get; set; }
    
	/// <summary>
	/// Serialised as strings by the named converter, presumably so 64-bit values survive JSON
	/// readers that use doubles.
	/// </summary>
	[JsonConverter(typeof(NullableLongToStringConverter))]
	public Int64 UrlHash { get; set; }
    
	[JsonConverter(typeof(NullableLongToStringConverter))]
	public Int64? TemplateNumber { get; set; }

	/// <summary>
	/// Excluded from serialisation, so it is not persisted along with the other properties.
	/// </summary>
	[JsonIgnore]
	public RepeatedEventLog RepeatedEvents { get; set; }
}
