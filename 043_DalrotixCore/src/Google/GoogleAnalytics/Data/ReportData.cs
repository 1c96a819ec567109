using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// Rows and summary figures of a report. Every member is nullable or a list that may be absent, so
/// callers must check for null before reading counts, rows or totals.
/// </summary>
public sealed class ReportData
{
    /// <summary>
    /// Gets or Sets IsDataGolden
    /// </summary>
    [JsonPropertyName("isDataGolden")]
    public bool? IsDataGolden { get; set; }

    /// <summary>
    /// Gets or Sets Maximums
    /// </summary>
    [JsonPropertyName("maximums")]
    public IList<DateRangeValues> Maximums { get; set; }

    /// <summary>
    /// Gets or Sets Minimums
    /// </summary>
    [JsonPropertyName("minimums")]
    public IList<DateRangeValues> Minimums { get; set; }

    /// <summary>
    /// Gets or Sets RowCount
    /// </summary>
    [JsonPropertyName("rowCount")]
    public int? RowCount { get; set; }

    /// <summary>
    /// Gets or Sets Rows
    /// </summary>
    [JsonPropertyName("rows")]
    public IList<ReportRow> Rows { get; set; }

    /// <summary>
    /// Gets or Sets SamplesReadCounts
    /// </summary>
    [JsonPropertyName("samplesReadCounts")]
    public IList<long?> SamplesReadCounts { get; set; }

    /// <summary>
    /// Gets or Sets SamplingSpaceSizes
    /// </summary>
    [JsonPropertyName("samplingSpaceSizes")]
    public IList<long?> SamplingSpaceSizes { get; set; }

    /// <summary>
    /// Gets or Sets Totals
    /// </summary>
    [JsonPropertyName("totals")]
    public IList<DateRangeValues> Totals { get; set; }
}
