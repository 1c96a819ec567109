/*
 * Holds sparkline chart category labels alongside a series of long values.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Reports.Charts;

public sealed record SparklineData
{
    public List<string> Categories { get; set; } = new();
    public List<long> Series { get; set; } = new();
}
