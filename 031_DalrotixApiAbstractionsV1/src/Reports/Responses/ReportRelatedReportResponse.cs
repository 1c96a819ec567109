/*
 * Record pairing a related report's title with its report value.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportRelatedReportResponse(
	string Title,
	string Report)
{
	/// <summary>
	/// Serializes Report again under the JSON name reportSlug.
	/// </summary>
	[JsonPropertyName("reportSlug")]
	public string ReportSlug => Report;
}
