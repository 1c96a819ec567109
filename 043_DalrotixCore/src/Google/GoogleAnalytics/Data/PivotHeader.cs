using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Header for one pivot; TotalPivotGroupsCount is nullable because the response may leave it out.
/// </summary>
public sealed class PivotHeader
{
    /// <summary>
    /// Gets or Sets PivotHeaderEntries
    /// </summary>
    [JsonPropertyName("pivotHeaderEntries")]
    public IList<PivotHeaderEntry> PivotHeaderEntries { get; set; }

    /// <summary>
    /// Gets or Sets TotalPivotGroupsCount
    /// </summary>
    [JsonPropertyName("totalPivotGroupsCount")]
    public int? TotalPivotGroupsCount { get; set; }
}
