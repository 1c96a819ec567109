/*
 * Row of the WebsiteAuditApplication table; Count holds how many UrlWappalyzerApplication rows
 * share ApplicationNameHash, which JSON handles through LongToStringConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors; 

namespace Dalrotix.Core.Wappalyzer;

public class WebsiteAuditApplication
{
	public long Id { get; set; }

	public string Name { get; set; }

	public string Icon { get; set; }

	public string Website { get; set; }

	[JsonConverter(typeof(LongToStringConverter))]
	public long ApplicationNameHash { get; set; }

	public int CategoryId { get; set; }

	public string Category { get; set; }

	public int Count { get; set; }
}
