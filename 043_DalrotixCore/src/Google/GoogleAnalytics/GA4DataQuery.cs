/*
 * Carries the parameters of one GA4 data request; unset properties default to the last 30 days up
 * to today, organic-search channel traffic, all devices and the first page of 100,000 rows, with
 * dates taken when the object is built.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GA4DataQuery
{
    public int GoogleAccountId { get; set; }

    public string Property { get; set; }

    public string DataStreamId { get; set; }

    public DateTime FromDate { get; set; } = DateTime.Today.AddDays(-30);

    public DateTime ToDate { get; set; } = DateTime.Today;

    public string DimensionFilterName { get; set; } = "sessionDefaultChannelGroup";

    public string DimensionFilterValue { get; set; } = "Organic Search";

    public string Device { get; set; } = "All";

    public int PageSize { get; set; } = 100_000;

    public int PaginationOffset { get; set; } = 0;
}
