using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Projects a *primitive* <c>int[]</c> (or any homogeneous numeric collection)
/// source into <c>(label, count)</c> rows where the labels come from
/// <c>projection.bucketLabels</c>. Used for the "Internal Backlinks Distribution"
/// donut where the source is a bare <c>int[]</c> instead of an object wrapper.
/// </summary>
public sealed class PrimitiveBucketsProjection : IDatasetProjection
{
    public string Type => "primitiveBuckets";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var nameColumn = manifest.Projection.NameColumn ?? "bucket";
        var valueColumn = manifest.Projection.ValueColumn ?? "count";
        var labels = manifest.Projection.BucketLabels;

        var rows = new List<List<object?>>();
        var idx = 0;
        foreach (var raw in ProjectionHelpers.AsEnumerable(sourceData))
        {
            // With 2 labels and 4 values the rows are labelled label0, label1, "2", "3".
            var label = labels is null || idx >= labels.Count ? idx.ToString() : labels[idx];
            // Each element is converted directly, so the source must be numbers, not objects.
            var value = ProjectionHelpers.ToLong(raw);
            rows.Add(new List<object?> { label, value });
            idx++;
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
