using System.Text.Json;
using Dalrotix.Core.Google.GoogleAnalytics.RunReport;
using Dalrotix.Json;
using Xunit;

namespace Dalrotix.Tests.Google;

/// <summary>
/// The GA4 runReport body as the client writes it: the Data API takes orderBys and metricAggregations as arrays.
/// </summary>
public sealed class GA4RunReportRequestTests
{
    [Fact]
    public void Run_report_request_carries_several_order_bys_and_the_aggregations_as_arrays()
    {
        var request = JsonHelper.Deserialize<GA4RunReportRequest>(
            """{"orderBys":[{"desc":true,"metric":{"metricName":"sessions"}},{"metric":{"metricName":"newUsers"}}],"metricAggregations":["TOTAL"]}""")!;

        using var body = JsonDocument.Parse(JsonHelper.Serialize(request));

        Assert.Equal(["sessions", "newUsers"], body.RootElement.GetProperty("orderBys").EnumerateArray().Select(o => o.GetProperty("metric").GetProperty("metricName").GetString()));
        Assert.Equal(["TOTAL"], body.RootElement.GetProperty("metricAggregations").EnumerateArray().Select(a => a.GetString()));
    }
}
