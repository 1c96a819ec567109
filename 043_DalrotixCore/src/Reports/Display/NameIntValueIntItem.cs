/*
 * An integer name and value pair, serialized with lower-case JSON keys.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Reports.Display;

public class NameIntValueIntItem
{
    [JsonPropertyName("name")]
    public int Name { get; set; }

    [JsonPropertyName("value")]
    public int Value { get; set; }
}
