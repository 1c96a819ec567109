/*
 * Describes report sort order: Desc reverses the direction, and Metric, Dimension or Pivot names
 * the sort key. Pivot ordering pairs a metric name with dimension name and value selections that
 * pick the sorted column.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport
{
    public class GA4OrderBy
    {
        public bool Desc { get; set; }
        public GA4MetricOrderBy Metric { get; set; }
        public GA4DimensionOrderBy Dimension { get; set; }
        public GA4PivotOrderBy Pivot { get; set; }
    }
    
    public class GA4MetricOrderBy
    {
        public string MetricName { get; set; }
    }

    public class GA4DimensionOrderBy
    {
        public string DimensionName { get; set; }
        public OrderType OrderType { get; set; }
    }

    public class GA4PivotOrderBy
    {
        public string MetricName { get; set; }
        public List<GA4PivotSelection> PivotSelections { get; set; }
    }

    public class GA4PivotSelection
    {
        public string DimensionName { get; set; }
        public string DimensionValue { get; set; }
    }
}
