/*
 * Reads one source object and emits a (label, value) row for each manifest field, in manifest
 * order. A null source returns at once as an empty dataset with the same headers. Otherwise every
 * field gets a row, even when its property is absent.
 */
using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Projects a single source object into a <c>(label, value)</c> pair per field
/// listed in the manifest. Useful for datasets like the "Indexability" donut
/// where the source is a CategoryUrlCount with <c>Index</c>/<c>NoIndex</c> etc.
/// </summary>
public sealed class PickFieldsProjection : IDatasetProjection
{
    public string Type => "pickFields";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var labelColumn = manifest.Projection.LabelColumn ?? "label";
        var valueColumn = manifest.Projection.ValueColumn ?? "count";
        var fields = manifest.Projection.Fields ?? [];

        var rows = new List<List<object?>>();

        if (sourceData is null)
        {
            return Empty(manifest, labelColumn, valueColumn);
        }

        foreach (var field in fields)
        {
            // The property is looked up as written and then with its first letter upper-cased, so
            // manifests can use camelCase names for PascalCase properties.
            var raw = ProjectionHelpers.GetProperty(sourceData, field.From)
                      ?? ProjectionHelpers.GetProperty(sourceData, PascalCase(field.From));
            var value = ProjectionHelpers.ToLong(raw);
            rows.Add(new List<object?> { field.Label, value });
        }

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = new List<string> { labelColumn, valueColumn },
            Rows = new MaterializedRowSource(rows)
        };
    }

    private static ReportDataset Empty(ManifestDataset manifest, string label, string value) => new()
    {
        Name = manifest.Name,
        Description = manifest.Description,
        Columns = new List<string> { label, value },
        Rows = new MaterializedRowSource(new List<List<object?>>())
    };

    /// <summary>
    /// For example, "noIndex" becomes "NoIndex", while an empty name or one that already starts
    /// upper-case is returned as is.
    /// </summary>
    private static string PascalCase(string name) =>
        string.IsNullOrEmpty(name) || char.IsUpper(name[0]) ? name : char.ToUpperInvariant(name[0]) + name[1..];
}
