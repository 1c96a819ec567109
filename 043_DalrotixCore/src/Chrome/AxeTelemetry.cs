/*
 * Holds accessibility-scan telemetry for JSON serialization, including how the renderer's
 * JavaScript heap changed around the scan. RendererHeap.FromMetrics turns a JSON metrics result
 * into a used/total byte snapshot. A caller takes one snapshot before the scan and one after, and
 * SetHeapDeltas subtracts them into the two delta properties.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Core.Axe;

namespace Dalrotix.Core.Chrome;

public sealed class AccessibilityTelemetry
{
	public const string AxeEngine = "Axe";

	public string Engine { get; set; } = AxeEngine;

	/// <summary>
	/// Serialized as the enum member's name rather than its number.
	/// </summary>
	[JsonConverter( typeof( JsonStringEnumConverter<AxeStatus> ) )]
	public AxeStatus Status { get; set; }

	public double? PhaseMs { get; set; }

	public long? RendererHeapUsedDeltaBytes { get; set; }

	public long? RendererHeapTotalDeltaBytes { get; set; }

	public int FrameCount { get; set; }

	public long PayloadBytes { get; set; }

	public double? ParseMs { get; set; }

	public int? RuleCount { get; set; }

	public int? OutOfProcessFrameCount { get; set; }

	public long? CrawlerAllocatedBytes { get; set; }

	public long? CrawlerRetainedHeapDeltaBytes { get; set; }

	public long? CrawlerPeakRetainedBytes { get; set; }

	internal void SetHeapDeltas( RendererHeap? before, RendererHeap? after )
	{
		// Both snapshots must exist. If either is null, the deltas keep their current values (null
		// on a fresh object) instead of getting a wrong number.
		if ( before is not RendererHeap start || after is not RendererHeap end )
		{
			return;
		}

		// Example: used 8,000,000 before and 11,500,000 after gives 3,500,000. A heap that shrank
		// gives a negative delta.
		RendererHeapUsedDeltaBytes = end.UsedBytes - start.UsedBytes;
		RendererHeapTotalDeltaBytes = end.TotalBytes - start.TotalBytes;
	}
}

internal readonly record struct RendererHeap( long UsedBytes, long TotalBytes )
{
	public static RendererHeap? FromMetrics( JsonElement? result )
	{
		// Expects an object whose "metrics" property is an array of name/value entries; any other
		// shape yields null.
		if ( result is not { ValueKind: JsonValueKind.Object } root
			|| !root.TryGetProperty( "metrics", out JsonElement metrics )
			|| metrics.ValueKind is not JsonValueKind.Array )
		{
			return null;
		}

		double? used = null;
		double? total = null;
		foreach ( JsonElement item in metrics.EnumerateArray() )
		{
			// Entries without a name or value, or with a non-numeric value, are skipped. A later
			// entry with the same name overwrites an earlier one.
			if ( !item.TryGetProperty( "name", out JsonElement name ) || !item.TryGetProperty( "value", out JsonElement value ) || value.ValueKind != JsonValueKind.Number )
			{
				continue;
			}

			if ( name.ValueEquals( "JSHeapUsedSize" ) )
			{
				used = value.GetDouble();
			}
			else if ( name.ValueEquals( "JSHeapTotalSize" ) )
			{
				total = value.GetDouble();
			}
		}

		// Both metrics must have been found. The double values are cast to long, which drops any
		// fraction.
		return used is double usedBytes && total is double totalBytes
			? new RendererHeap( (long)usedBytes, (long)totalBytes )
			: null;
	}
}
