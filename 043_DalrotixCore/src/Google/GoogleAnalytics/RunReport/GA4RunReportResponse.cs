/*
 * Shape of a GA4 report response as it is read back. Header lists describe the columns, and each
 * Row holds dimension and metric values as strings, which the crawler reads by index and parses
 * itself. Metadata and PropertyQuota carry report conditions and quota usage alongside the rows.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

public class GA4RunReportResponse
{
    public List<DimensionHeader> DimensionHeaders { get; set; }
    public List<MetricHeader> MetricHeaders { get; set; }
    public List<Row> Rows { get; set; }
    public List<Row> Totals { get; set; }
    public List<Row> Maximums { get; set; }
    public List<Row> Minimums { get; set; }
    /// <summary>
    /// The crawler uses this both as the progress total and to detect the last page; it stays 0
    /// when the key is absent.
    /// </summary>
    public int RowCount { get; set; }
    public ResponseMetaData Metadata { get; set; }
    public PropertyQuota PropertyQuota { get; set; }
    public string Kind { get; set; }
}

public class DimensionHeader
{
    public string Name { get; set; }
}

public class MetricHeader
{
    public string Name { get; set; }
    public MetricType Type { get; set; }
}

public class Row
{
    public List<DimensionValue> DimensionValues { get; set; }
    public List<MetricValue> MetricValues { get; set; }
}

public class DimensionValue
{
    public string Value { get; set; }
}

public class MetricValue
{
    /// <summary>
    /// Kept as text; callers convert it with ToLong or ToInvariantCultureDecimal and treat null as
    /// 0.
    /// </summary>
    public string Value { get; set; }
}

public class ResponseMetaData
{
    public bool DataLossFromOtherRow { get; set; }
    public SchemaRestrictionResponse SchemaRestrictionResponse { get; set; }
    public string CurrencyCode { get; set; }
    public string TimeZone { get; set; }
    public string EmptyReason { get; set; }
    public bool SubjectToThresholding { get; set; }
}

public class SchemaRestrictionResponse
{
    public List<ActiveMetricRestriction> ActiveMetricRestrictions { get; set; }
}

public class ActiveMetricRestriction
{
    public List<RestrictedMetricType> RestrictedMetricTypes { get; set; }
    public string MetricName { get; set; }
}

/// <summary>
/// Quota usage, filled in when the request sets ReturnPropertyQuota.
/// </summary>
public class PropertyQuota
{
    public QuotaStatus TokensPerDay { get; set; }
    public QuotaStatus TokensPerHour { get; set; }
    public QuotaStatus ConcurrentRequests { get; set; }
    public QuotaStatus ServerErrorsPerProjectPerHour { get; set; }
    public QuotaStatus PotentiallyThresholdedRequestsPerHour { get; set; }
    public QuotaStatus TokensPerProjectPerHour { get; set; }
}

public class QuotaStatus
{
    /// <summary>
    /// Consumed and Remaining are plain ints and read as 0 when absent.
    /// </summary>
    public int Consumed { get; set; }
    public int Remaining { get; set; }
}
