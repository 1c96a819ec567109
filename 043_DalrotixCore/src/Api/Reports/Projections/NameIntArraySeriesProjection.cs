using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Projects an array of one-series-per-status (each item carrying an <c>int[]</c>
/// of values and a <c>name</c>) into flat <c>(category, series, value)</c> rows.
/// Used for HTTPS mixed-content (Resources by Type / URLs by Type), Visual Sitemap
/// (Crawl Time by Source), Internal Links by Type, Content Overview (Published Dates),
/// and Status Codes pattern charts.
/// </summary>
public sealed class NameIntArraySeriesProjection : IDatasetProjection
{
    public string Type => "nameIntArraySeries";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var nameColumn = manifest.Projection.NameColumn ?? "category";
        var valueColumn = manifest.Projection.ValueColumn ?? "value";

        var rows = new List<List<object?>>();

        foreach (var series in ProjectionHelpers.AsEnumerable(sourceData))
        {
            var seriesName = ProjectionHelpers.GetStringProperty(series, "Name", "Label");
            var dataArray = ProjectionHelpers.GetProperty(series, "Data");

            // The bucket index restarts for every series, so the same bucket label repeats across
            // series.
            var bucketIdx = 0;
            foreach (var raw in ProjectionHelpers.AsEnumerable(dataArray))
            {
                // Labels come from bucketLabels by position; past its end, or with none set, the
                // index is used, e.g. "3".
                var bucketName = manifest.Projection.BucketLabels is not { } bl || bucketIdx >= bl.Count
                    ? bucketIdx.ToString()
                    : bl[bucketIdx];
                // Each bucket yields its own row, so 3 series of 4 values make 12 rows.
                var value = ProjectionHelpers.ToLong(raw);
                rows.Add(new List<object?> { bucketName, seriesName, value });
                bucketIdx++;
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
