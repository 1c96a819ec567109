using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints;

/// <summary>
/// One test variation listed in a hint's definition; its fields are carried through as they are
/// read, so they reach the client unchanged.
/// </summary>
public sealed class TestVariation
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Fields { get; set; }
}
