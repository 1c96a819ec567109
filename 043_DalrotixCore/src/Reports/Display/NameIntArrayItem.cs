/*
 * A named, coloured series of integers, serialized with the lower-case JSON keys name, color and
 * data.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Reports.Display;

public class NameIntArrayItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("color")]
    public string Color { get; set; }

    [JsonPropertyName("data")]
    public int[] Data { get; set; }
}
