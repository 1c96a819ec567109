using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Picks a fixed set of counts off a single <c>CategoryUrlCount&lt;Hint*Base&gt;</c>
/// item and labels each via the manifest's <c>fields</c> mapping. Used for the
/// "HintStatistics albeit a list" pattern where one row per metric is wanted.
/// </summary>
public sealed class HintStatisticsListProjection : IDatasetProjection
{
    public string Type => "hintStatisticsList";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var labelColumn = manifest.Projection.LabelColumn ?? "category";
        var valueColumn = manifest.Projection.ValueColumn ?? "count";
        // The provider's GetSection payload is the CategoryUrlCount item directly
        // (not an `{ Data = { ... } }` wrapper), so the manifest's `source.fields`
        // is the canonical (label, from) mapping. Fall back to projection.fields
        // for legacy flat datasets that haven't been migrated yet.
        var fields = manifest.Source.Fields ?? manifest.Projection.Fields ?? [];

        var rows = new List<List<object?>>();

        // A null source gives zero rows but still the two columns.
        if (sourceData is not null)
        {
            foreach (var field in fields)
            {
                // The name is tried as written, then with its first letter upper-cased, for
                // example "noIndex" then "NoIndex".
                var raw = ProjectionHelpers.GetProperty(sourceData, field.From)
                          ?? ProjectionHelpers.GetProperty(sourceData, PascalCase(field.From));
                var value = ProjectionHelpers.ToLong(raw);
                rows.Add(new List<object?> { field.Label, value });
            }
        }

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = new List<string> { labelColumn, valueColumn },
            Rows = new MaterializedRowSource(rows)
        };
    }

    /// <summary>
    /// Only the first character changes; "no_index" becomes "No_index", not "NoIndex".
    /// </summary>
    private static string PascalCase(string name) =>
        string.IsNullOrEmpty(name) || char.IsUpper(name[0]) ? name : char.ToUpperInvariant(name[0]) + name[1..];
}
