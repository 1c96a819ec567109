using System.Text.Json.Serialization;

namespace Dalrotix.Core.Lighthouse.Capture;

/// <summary>
/// One node a layout shift moved, as the browser's LayoutShift.sources lists it.
/// </summary>
public sealed record LayoutShiftSourceRecord
{
	[JsonPropertyName("node")]
	public string? Node { get; set; }
}
