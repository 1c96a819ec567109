/*
 * Turns chart source data into a two-column report dataset of name/value rows. Project first reads
 * a flat Data list of points. Only when that adds no rows does it fall back to a Categories plus
 * Series shape, taking just the first series. Column headers come from the manifest projection,
 * and default to category and count.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

public sealed class ChartCategorySeriesProjection : IDatasetProjection
{
    public string Type => "chartCategorySeries";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        // These names only label the output columns; the source property names read below stay
        // fixed.
        var nameColumn = manifest.Projection.NameColumn ?? "category";
        var valueColumn = manifest.Projection.ValueColumn ?? "count";

        var rows = new List<List<object?>>();

        // Source shape: { data: [{ name, count }, ...] }
        var data = ProjectionHelpers.GetProperty(sourceData, "Data");
        foreach (var point in ProjectionHelpers.AsEnumerable(data))
        {
            var name = ProjectionHelpers.GetStringProperty(point, "Name", "Category", "Label");
            var value = ProjectionHelpers.GetCountFromObject(point, "Count", "Value");
            rows.Add(new List<object?> { name, value });
        }

        // Fallback: if no `data` array but the shape is ChartCategorySeries { Categories, Series },
        // flatten one series for HighCharts-style payloads.
        if (rows.Count == 0)
        {
            // This also runs when Data exists but is empty, because only the row count is checked.
            ProjectFromSeries(sourceData, rows);
        }

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = new List<string> { nameColumn, valueColumn },
            Rows = new MaterializedRowSource(rows)
        };
    }

    /// <summary>
    /// Appends to the caller's list in place rather than returning new rows.
    /// </summary>
    private static void ProjectFromSeries(object? sourceData, List<List<object?>> rows)
    {
        var categories = new List<string?>();
        foreach (var c in ProjectionHelpers.AsEnumerable(ProjectionHelpers.GetProperty(sourceData, "Categories")))
        {
            categories.Add(ProjectionHelpers.AsString(c));
        }

        var seriesList = ProjectionHelpers.GetProperty(sourceData, "Series");
        // Only the first series is projected, so each category appears once.
        foreach (var series in ProjectionHelpers.AsEnumerable(seriesList))
        {
            var seriesData = ProjectionHelpers.GetProperty(series, "Data");
            foreach (var point in ProjectionHelpers.AsEnumerable(seriesData))
            {
                var category = ProjectionHelpers.GetStringProperty(point, "Category");
                if (category is null)
                {
                    // Numeric X maps to Categories[X]
                    var xVal = ProjectionHelpers.ToLong(ProjectionHelpers.GetProperty(point, "X"));
                    // With three categories, X=2 picks Categories[2]; X=3, a negative X or a
                    // missing X leaves category null, yet the row is still added.
                    if (xVal is { } xi && xi >= 0 && xi < categories.Count)
                    {
                        category = categories[(int)xi];
                    }
                }

                var value = ProjectionHelpers.GetCountFromObject(point, "Y", "Value");
                rows.Add(new List<object?> { category, value });
            }

            // Stops after the first series so that later series do not add duplicate categories.
            break;
        }
    }
}
