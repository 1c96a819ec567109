/*
 * A hint's history row, whose SerializedHistoricalData JSON is deserialized by the cache into the
 * HistoricalData list.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Hints;

public sealed record HistoricalHintData
{
    public long Id { get; set; }
    
    public string HintId { get; set; }
    
    public string SerializedHistoricalData { get; set; }
    
    public List<HistoricalData> HistoricalData { get; set; }
}
