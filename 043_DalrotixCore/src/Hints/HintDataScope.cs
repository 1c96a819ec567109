using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
	/// <summary>
	/// Stored by member name in JSON, so renaming any of these scopes breaks previously written
	/// data.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumMemberConverter<HintDataScope>))]
	public enum HintDataScope
    {
		/// <summary>
		/// Data is scoped to a single URL.
		/// </summary>
		SingleUrl,

		/// <summary>
		/// Data relates to multiple URLs.
		/// </summary>
		CrossUrl,

		/// <summary>
		/// Data relates to the entire crawl.
		/// </summary>
		Aggregate,

		/// <summary>
		/// Data refers to external URLs that have not been crawled.
		/// </summary>
		External,
	}
}
