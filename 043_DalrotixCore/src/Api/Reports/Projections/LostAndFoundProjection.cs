/*
 * Flattens each Lost & Found hint item into one seven-column row holding the hint title, the
 * importance and five counts. The property names read here match the anonymous rows built by
 * LostAndFoundProvider.GetSection. Title, Name and ImportanceName are also tried for the text
 * cells.
 */
using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

public sealed class LostAndFoundProjection : IDatasetProjection
{
    public string Type => "lostAndFound";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var rows = new List<List<object?>>();

        foreach (var item in ProjectionHelpers.AsEnumerable(sourceData))
        {
            var title = ProjectionHelpers.GetStringProperty(item, "HintTitle", "Title", "Name");
            var importance = ProjectionHelpers.GetStringProperty(item, "Importance", "ImportanceName");
            var remained = ProjectionHelpers.ToLong(ProjectionHelpers.GetProperty(item, "RemainedCount"));
            var added = ProjectionHelpers.ToLong(ProjectionHelpers.GetProperty(item, "AddedCount"));
            var @new = ProjectionHelpers.ToLong(ProjectionHelpers.GetProperty(item, "NewCount"));
            var removed = ProjectionHelpers.ToLong(ProjectionHelpers.GetProperty(item, "RemovedCount"));
            var missing = ProjectionHelpers.ToLong(ProjectionHelpers.GetProperty(item, "MissingCount"));
            // Cell order must match the Columns list of the returned dataset, because rows carry
            // no names of their own.
            rows.Add(new List<object?> { title, importance, remained, added, @new, removed, missing });
        }

        return new ReportDataset
        {
            Name = manifest.Name,
            Description = manifest.Description,
            Columns = new List<string> { "hint", "importance", "remained", "added", "new", "removed", "missing" },
            Rows = new MaterializedRowSource(rows)
        };
    }
}
