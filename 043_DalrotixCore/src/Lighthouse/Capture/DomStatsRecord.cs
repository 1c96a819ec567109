/*
 * Holds DOM size statistics read from JSON with camelCase keys, as plain data with no logic.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

public sealed record DomStatsRecord
{
	[JsonPropertyName("totalElements")]
	public int TotalElements { get; set; }

	[JsonPropertyName("maxDepth")]
	public int MaxDepth { get; set; }

	[JsonPropertyName("maxChildren")]
	public int MaxChildren { get; set; }

	/// <summary>
	/// The path and snippet strings stay null when the JSON omits them, while the counts fall back
	/// to zero.
	/// </summary>
	[JsonPropertyName("deepestPath")]
	public string? DeepestPath { get; set; }

	[JsonPropertyName("deepestSnippet")]
	public string? DeepestSnippet { get; set; }

	[JsonPropertyName("widestPath")]
	public string? WidestPath { get; set; }

	[JsonPropertyName("widestSnippet")]
	public string? WidestSnippet { get; set; }
}
