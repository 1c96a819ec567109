/*
 * Holds the data for a category chart: category labels, the series drawn over them and name/value
 * integer pairs, with each list created empty so callers can add to it at once.
 */
using Dalrotix.Core.Reports.Display;

namespace Dalrotix.Core.Reports.Charts;

public class ChartCategorySeriesData
{
    public List<string> Categories { get; set; }
    public List<ChartSeries> Series { get; set; }
    public List<NameValueIntItem> Data { get; set; }

    public ChartCategorySeriesData()
    {
        Categories = new List<string>();
        Series = new List<ChartSeries>();
        Data = new List<NameValueIntItem>();
    }
}
