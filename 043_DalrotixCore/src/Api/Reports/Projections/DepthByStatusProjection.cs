using System;
using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Projects <c>ChartCategorySeries[]</c> where each item is a status (name) with
/// a parallel array of counts per depth bucket, into flat
/// <c>(depth, status, count)</c> rows. Used by the "pages by depth" datasets.
/// </summary>
public sealed class DepthByStatusProjection : IDatasetProjection
{
    /// <summary>
    /// Index 10 is labelled "10+" and index 11 "Orphaned"; any further point falls back to its bare
    /// index.
    /// </summary>
    private static readonly string[] DepthLabels = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10+", "Orphaned" };

    public string Type => "depthByStatus";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var rows = new List<List<object?>>();

        foreach (var statusEntry in ProjectionHelpers.AsEnumerable(sourceData))
        {
            // Each entry: { name: "Success", data: [n0, n1, ...] }
            var statusName = ProjectionHelpers.GetStringProperty(statusEntry, "CrawlStatus", "UrlType", "Status", "Name");
            // The first non-null of Urls, Counts, Data is used, so an entry with both Urls and
            // Data reads only Urls.
            var data = ProjectionHelpers.GetProperty(statusEntry, "Urls")
                       ?? ProjectionHelpers.GetProperty(statusEntry, "Counts")
                       ?? ProjectionHelpers.GetProperty(statusEntry, "Data");

            var depthIdx = 0;
            foreach (var point in ProjectionHelpers.AsEnumerable(data))
            {
                // Points may be objects with Y or bare numbers; a bare number is converted
                // directly.
                var raw = ProjectionHelpers.GetProperty(point, "Y") ?? point;
                var depthLabel = depthIdx < DepthLabels.Length ? DepthLabels[depthIdx] : depthIdx.ToString();
                rows.Add(new List<object?> { depthLabel, statusName, ProjectionHelpers.ToLong(raw) });
                depthIdx++;
            }
        }

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = new List<string> { "depth", "status", "count" },
            Rows = new MaterializedRowSource(rows)
        };
    }
}
