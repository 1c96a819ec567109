using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Maps each built-in projection type discriminator to its
/// <see cref="ReportDatasetRendering"/> flags and the LLM-facing
/// <see cref="ReportManifestEntry.RenderingInstructions"/> sentence.
///
/// Flags-driven so a single projection can support multiple renderings — see
/// Docs/reports/6-visual-json-emitter.md for the full mapping table.
/// </summary>
public static class ReportDatasetRenderingMap
{
    /// <summary>
    /// Keys must match each projection's Type string exactly, since lookup is ordinal; a missing
    /// key means Table only.
    /// </summary>
    private static readonly Dictionary<string, ReportDatasetRendering> Map = new(StringComparer.Ordinal)
    {
        ["tableRows"] = ReportDatasetRendering.Table,
        ["lostAndFound"] = ReportDatasetRendering.Table,
        ["nameCount"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.PieChart,
        ["chartCategorySeries"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.PieChart,
        ["pickFields"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.PieChart,
        ["hintStatisticsList"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.PieChart,
        ["pieChartSeries"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.PieChart,
        ["primitiveBuckets"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.LineChart,
        ["depthByStatus"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.StackedBarChart | ReportDatasetRendering.LineChart,
        ["measureSeries"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.StackedBarChart | ReportDatasetRendering.LineChart,
        ["nameIntArraySeries"] = ReportDatasetRendering.Table | ReportDatasetRendering.BarChart | ReportDatasetRendering.StackedBarChart | ReportDatasetRendering.LineChart,
    };

    // Ordered: Table first (the universal baseline; lead with what every dataset supports),
    // then the charts. Powers FlagNames() and the sentence produced by
    // GetInstructions() — both fields read in the same order an LLM would naturally expect.
    private static readonly (ReportDatasetRendering Flag, string Name, string Phrase)[] OrderedFlags =
    [
        (ReportDatasetRendering.Table,           "Table",           "a table"),
        (ReportDatasetRendering.BarChart,        "BarChart",        "a bar chart"),
        (ReportDatasetRendering.StackedBarChart, "StackedBarChart", "a stacked bar chart"),
        (ReportDatasetRendering.PieChart,        "PieChart",        "a pie chart"),
        (ReportDatasetRendering.LineChart,       "LineChart",       "a line chart"),
    ];

    /// <summary>
    /// Stringifies the flag enum into an ordered list of single-token flag names
    /// (e.g. "Table", "BarChart"). Used by the manifest JSON writer.
    /// </summary>
    public static IReadOnlyList<string> FlagNames(ReportDatasetRendering renderings)
    {
        var parts = new List<string>(OrderedFlags.Length);
        foreach (var (flag, name, _) in OrderedFlags)
        {
            // The full mask must be present, which matters only if a combined flag value is ever
            // listed here.
            if ((renderings & flag) == flag)
            {
                parts.Add(name);
            }
        }
        return parts;
    }

    /// <summary>
    /// Builds a natural-language sentence describing which renderings are supported, in the
    /// same order as <see cref="FlagNames"/>. Iterates the flags directly, so the instructions and
    /// <see cref="FlagNames"/> can never diverge.
    /// </summary>
    public static string GetInstructions(ReportDatasetRendering renderings)
    {
        var parts = new List<string>(OrderedFlags.Length);
        foreach (var (flag, _, phrase) in OrderedFlags)
        {
            if ((renderings & flag) == flag)
            {
                parts.Add(phrase);
            }
        }

        // An empty instruction string appears only for a value with none of the listed flags;
        // Resolve never produces one, because it always includes at least Table.
        if (parts.Count == 0)
        {
            return "";
        }
        // This builds an Oxford-comma list: one item gives "a table", two give "a table or a bar
        // chart", and three give "a table, a bar chart, or a pie chart".
        return "This dataset can be rendered as " +
               (parts.Count == 1
                   ? parts[0]
                   : parts.Count == 2
                       ? parts[0] + " or " + parts[1]
                       : string.Join(", ", parts.Take(parts.Count - 1)) + ", or " + parts[^1]) + ".";
    }

    /// <summary>
    /// Single source of truth resolution: looks up the projection type and computes both the
    /// flags and the instructions. Unknown types fall back to <c>Table</c> with the matching
    /// table-only sentence.
    /// </summary>
    public static (ReportDatasetRendering Renderings, string RenderingInstructions) Resolve(string projectionType)
    {
        // Unknown types fall back to Table, giving "This dataset can be rendered as a table.".
        var flags = Map.TryGetValue(projectionType, out var found) ? found : ReportDatasetRendering.Table;
        return (flags, GetInstructions(flags));
    }
}
