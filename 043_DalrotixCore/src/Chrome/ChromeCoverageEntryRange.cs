/*
 * Holds a Start and End pair that only code in this assembly can set.
 */
namespace Dalrotix.Core.Chrome;

public sealed record ChromeCoverageEntryRange
{
    public int Start { get; internal set; }
    public int End { get; internal set; }
}
