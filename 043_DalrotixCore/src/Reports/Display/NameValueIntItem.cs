/*
 * A string name with an integer value, serialized with lower-case JSON keys.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Reports.Display;

public class NameValueIntItem
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("value")]
    public int Value { get; set; }
}
