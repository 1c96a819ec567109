/*
 * Immutable record carrying one report hint's counts, optional coverage and indexability figures,
 * and sample URLs with a truncation flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Api.Abstractions.V1.Reports.Responses;

public sealed record ReportHintResponse(
	string Id,
	string UrlFilterId,
	string Name,
	string Description,
	string Importance,
	int Count,
	int PreviousCount,
	int Change,
	decimal? Coverage,
	int? IndexableCount,
	int? NonIndexableCount,
	string KnowledgeBaseUrl,
	IReadOnlyList<string> SampleUrls,
	bool SampleUrlsTruncated)
{
	/// <summary>
	/// Serializes Id a second time under the JSON name hintId.
	/// </summary>
	[JsonPropertyName("hintId")]
	public string HintId => Id;
}
