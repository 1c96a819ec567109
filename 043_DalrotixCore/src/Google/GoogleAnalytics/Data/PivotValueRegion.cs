using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Values for one pivot region, kept as strings as the response sends them.
/// </summary>
public sealed class PivotValueRegion
{
    /// <summary>
    /// Gets or Sets Values
    /// </summary>
    [JsonPropertyName("values")]
    public IList<string> Values { get; set; }
}
