/*
 * One chart point with decimal coordinates plus optional colour, name, encoded name and category.
 */
namespace Dalrotix.Core.Reports.Charts;

public class ChartSeriesData
{
    public decimal X { get; set; }
    public decimal Y { get; set; }
    public string Color { get; set; }
    public string Name { get; set; }
    public string EncodedName { get; set; }
    public string Category { get; set; }
}
