/*
 * Describes one chart series (type, colour, name and its points) and offers static helpers that
 * turn integers into ChartSeriesData points, using each item's list index as the other coordinate.
 */
namespace Dalrotix.Core.Reports.Charts;

public class ChartSeries
{
    public string Type { get; set; }
    public string Color { get; set; }
    public string Name { get; set; }
    public List<ChartSeriesData> Data { get; set; }

    /// <summary>
    /// Each value becomes Y and its index becomes X, so [5, 9] gives (0, 5) and (1, 9).
    /// </summary>
    public static List<ChartSeriesData> CreateChartyAxisSeriesDataList(List<int> items)
    {
        var list = new List<ChartSeriesData>();

        for (var i = 0; i < items.Count; i++)
        {
            list.Add(new ChartSeriesData { X = i, Y = items[i] });
        }

        return list;
    }

    public static List<ChartSeriesData> CreateChartyAxisSeriesDataList(int item)
    {
        var list = new List<ChartSeriesData>();

        list.Add(new ChartSeriesData { X = 0, Y = item });

        return list;
    }

    /// <summary>
    /// Mirrors the list overload with the axes swapped, so [5, 9] gives X=5, Y=0 and X=9, Y=1.
    /// </summary>
    public static List<ChartSeriesData> CreateChartxAxisSeriesDataList(List<int> items)
    {
        var list = new List<ChartSeriesData>();

        for (var i = 0; i < items.Count; i++)
        {
            list.Add(new ChartSeriesData { Y = i, X = items[i] });
        }

        return list;
    }

    public ChartSeries() {
        Data = new List<ChartSeriesData>();
    }
}
