/*
 * Turns pie chart slices into (name, value) rows, taking names from Name, Label or Key and values
 * from Y or Value.
 */
using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

public sealed class PieChartSeriesProjection : IDatasetProjection
{
    public string Type => "pieChartSeries";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var nameColumn = manifest.Projection.NameColumn ?? "name";
        var valueColumn = manifest.Projection.ValueColumn ?? "count";

        var rows = new List<List<object?>>();
        // When the source has a non-null Data property, the slices come from it; otherwise the
        // source itself is treated as the slice collection.
        foreach (var slice in ProjectionHelpers.AsEnumerable(ProjectionHelpers.GetProperty(sourceData, "Data") ?? sourceData))
        {
            var sliceName = ProjectionHelpers.GetStringProperty(slice, "Name", "Label", "Key");
            var sliceValue = ProjectionHelpers.GetCountFromObject(slice, "Y", "Value");
            rows.Add(new List<object?> { sliceName, sliceValue });
        }

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = new List<string> { nameColumn, valueColumn },
            Rows = new MaterializedRowSource(rows)
        };
    }
}
