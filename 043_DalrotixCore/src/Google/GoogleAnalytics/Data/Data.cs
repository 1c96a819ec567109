/*
 * Plain data classes mapped to JSON by System.Text.Json, with each property bound to a
 * lowerCamelCase key through JsonPropertyName so the C# names can differ from the wire names. The
 * types nest into one another: a CohortGroup holds Cohorts that each carry a DateRange, a
 * DimensionFilterClause holds DimensionFilters, and a DynamicSegment pairs session and user
 * segment definitions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data
{
    public sealed class Cohort
    {
        [JsonPropertyName("dateRange")]
        public DateRange DateRange { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        public string Type { get; set; }
    }

    public sealed class CohortGroup
    {
        [JsonPropertyName("cohorts")]
        public IList<Cohort> Cohorts { get; set; }

        /// <summary>
        /// Nullable so that a flag missing from the JSON stays null and can be told apart from an
        /// explicit false.
        /// </summary>
        [JsonPropertyName("lifetimeValue")]
        public System.Nullable<bool> LifetimeValue { get; set; }
    }

    public sealed class ColumnHeader
    {
        [JsonPropertyName("dimensions")]
        public IList<string> Dimensions { get; set; }

        [JsonPropertyName("metricHeader")]
        public MetricHeader MetricHeader { get; set; }
    }

    /// <summary>
    /// Both dates are kept as raw strings; nothing here parses or checks their format.
    /// </summary>
    public sealed class DateRange
    {
        [JsonPropertyName("endDate")]
        public string EndDate { get; set; }

        [JsonPropertyName("startDate")]
        public string StartDate { get; set; }
    }

    public sealed class DateRangeValues
    {
        [JsonPropertyName("pivotValueRegions")]
        public IList<PivotValueRegion> PivotValueRegions { get; set; }

        [JsonPropertyName("values")]
        public IList<string> Values { get; set; }
    }

    public sealed class Dimension
    {
        /// <summary>
        /// Each bucket boundary is a nullable long, so a null entry in the JSON array deserializes
        /// as null rather than failing.
        /// </summary>
        [JsonPropertyName("histogramBuckets")]
        public IList<System.Nullable<long>> HistogramBuckets { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    public sealed class DimensionFilter
    {
        [JsonPropertyName("caseSensitive")]
        public System.Nullable<bool> CaseSensitive { get; set; }

        [JsonPropertyName("dimensionName")]
        public string DimensionName { get; set; }

        [JsonPropertyName("expressions")]
        public IList<string> Expressions { get; set; }

        [JsonPropertyName("not")]
        public System.Nullable<bool> Not { get; set; }

        /// <summary>
        /// The C# name cannot be the reserved word operator, so JsonPropertyName keeps "operator"
        /// as the JSON key.
        /// </summary>
        [JsonPropertyName("operator")]
        public string Operator__ { get; set; }
    }

    public sealed class DimensionFilterClause
    {
        [JsonPropertyName("filters")]
        public IList<DimensionFilter> Filters { get; set; }

        /// <summary>
        /// Named Operator__ for the same reason as on DimensionFilter; it still reads and writes
        /// the "operator" key.
        /// </summary>
        [JsonPropertyName("operator")]
        public string Operator__ { get; set; }
    }

    public sealed class DynamicSegment
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("sessionSegment")]
        public SegmentDefinition SessionSegment { get; set; }

        [JsonPropertyName("userSegment")]
        public SegmentDefinition UserSegment { get; set; }
    }

    public sealed class Metric
    {
        [JsonPropertyName("alias")]
        public string Alias { get; set; }

        [JsonPropertyName("expression")]
        public string Expression { get; set; }

        [JsonPropertyName("formattingType")]
        public string FormattingType { get; set; }
    }
}
