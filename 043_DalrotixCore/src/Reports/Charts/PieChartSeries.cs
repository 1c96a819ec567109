/*
 * A pie series adds each slice through AddData, which appends a point to the inherited list and
 * keeps a running Total of the values; DataRow is a plain name/value pair.
 */
namespace Dalrotix.Core.Reports.Charts;

public class DataRow
{
    public string Name { get; set; }
    public decimal Value { get; set; }
}

public class PieChartSeries : ChartSeries
{
    public decimal Total { get; set; }
    public List<DataRow> Rows { get; set; }

    public void AddData(string name, decimal value, string color = null, string encodedName = null)
    {
        Total += value;

        Data.Add(new ChartSeriesData { Name = name, EncodedName = encodedName, Y = value, Color = color });
    }
}
