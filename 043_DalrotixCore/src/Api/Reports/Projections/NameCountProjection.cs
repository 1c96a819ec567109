/*
 * Builds (name, value) rows from items whose name and count properties are named in different
 * ways. The manifest's NameColumn is tried first as a property name, followed by a fixed candidate
 * list. The value comes from the manifest's ValueColumn hint, then from Count or Value.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Api.Reports.Models;

namespace Dalrotix.Core.Api.Reports.Projections;

/// <summary>
/// Projects each source item into a <c>(name, value)</c> row by inspecting either
/// the manifest's <c>nameColumn</c>/<c>valueColumn</c> hints or common property names.
/// </summary>
public sealed class NameCountProjection : IDatasetProjection
{
    /// <summary>
    /// These are fallback property names for the name cell, used after any manifest NameColumn
    /// hint.
    /// </summary>
    private static readonly string[] NameCandidates = ["Name", "Label", "Key", "Category", "Range", "Status", "Bucket"];

    public string Type => "nameCount";

    public ReportDataset Project(ManifestDataset manifest, object? sourceData)
    {
        var nameColumn = manifest.Projection.NameColumn ?? "name";
        var valueColumn = manifest.Projection.ValueColumn ?? "count";

        var namePropertyHints = WithLeadingKey(manifest.Projection.NameColumn, NameCandidates);
        var valuePropertyHint = manifest.Projection.ValueColumn;

        var rows = new List<List<object?>>();

        foreach (var item in ProjectionHelpers.AsEnumerable(sourceData))
        {
            var itemName = ProjectionHelpers.GetStringProperty(item, namePropertyHints);
            // With a hint, the hint or Value is tried first, and Count or Value is tried if that
            // yields null. Without a hint, only Count and Value are tried.
            var itemValue = valuePropertyHint is not null
                ? ProjectionHelpers.GetCountFromObject(item, valuePropertyHint, "Value") ??
                  ProjectionHelpers.GetCountFromObject(item, "Count", "Value")
                : ProjectionHelpers.GetCountFromObject(item, "Count", "Value");

            rows.Add(new List<object?> { itemName, itemValue });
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
    /// Returns the candidates unchanged for a null or empty key. Otherwise it returns a new array
    /// with the key in front, so "Domain" gives ["Domain","Name","Label",...]. The static array is
    /// never modified.
    /// </summary>
    private static string[] WithLeadingKey(string? leadingKey, string[] candidates)
    {
        if (string.IsNullOrEmpty(leadingKey))
        {
            return candidates;
        }

        var arr = new string[candidates.Length + 1];
        arr[0] = leadingKey;
        Array.Copy(candidates, 0, arr, 1, candidates.Length);
        return arr;
    }
}
