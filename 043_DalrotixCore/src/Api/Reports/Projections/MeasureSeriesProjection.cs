using System;
using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Projects a heterogeneous collection (typically <c>List&lt;object&gt;</c> from
/// a LINQ select) into one row per (itemKey, field) pair. Lets the manifest pick
/// which properties to consume from each item and what label to give each one.
/// </summary>
/// <example>
/// Manifest example for the rebrand "Indexability by Group" dataset:
/// <code>{ "projection": { "type": "measureSeries", "nameColumn": "name", "valueColumn": "count",
///           "fields": [ { "from": "Indexable", "label": "Indexable" }, ... ] } }</code>
/// </example>
public sealed class MeasureSeriesProjection : IDatasetProjection
{
    public string Type => "measureSeries";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        // nameColumn is both the output column header and the property read from each item, so it
        // must name a real property.
        var nameColumn = manifest.Projection.NameColumn ?? "key";
        var valueColumn = manifest.Projection.ValueColumn ?? "value";
        var fields = manifest.Projection.Fields ?? [];

        var rows = new List<List<object?>>();

        foreach (var item in ProjectionHelpers.AsEnumerable(sourceData))
        {
            var key = ProjectionHelpers.AsString(ProjectionHelpers.GetProperty(item, nameColumn));
            // Emits one row per field for each item: 2 items and 3 fields give 6 rows.
            foreach (var field in fields)
            {
                // A missing property gives a null value, not zero.
                var value = ProjectionHelpers.ToLong(ProjectionHelpers.GetProperty(item, field.From));
                rows.Add(new List<object?> { key, field.Label, value });
            }
        }

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = new List<string> { nameColumn, "series", valueColumn },
            Rows = new MaterializedRowSource(rows)
        };
    }
}
