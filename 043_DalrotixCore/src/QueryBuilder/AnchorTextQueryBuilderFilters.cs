/*
 * Builds the filter list for an anchor text report in which every anchor text column counts as
 * selected. Build defines one "Anchor Text" group and adds two extra columns when the report is
 * not internal. It passes the group's property names as the selection to AddSelectedColumns, which
 * turns each matching column into a filter labelled "Selected", in group order. A "Text" filter
 * goes to the front only if no filter already has that label. AddGroups then appends any column
 * missing from the selection under its group name; because every column here is selected, it
 * appends none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder;

public class AnchorTextQueryBuilderFilters
{
    public static List<QueryFilter> Build(bool isInternal)
    {
        // The helpers take a list of groups, so the single group is wrapped in one.
        var columns = new List<ExplorerColumnGroup>();

        // Eleven columns are always present. The "a." prefix is part of each PropertyName, and the
        // helpers match selections against that full string.
        var column = new ExplorerColumnGroup
        {
            Name = "Anchor Text",
            Columns = new List<ExplorerColumn>
            {
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(string),
                    DisplayName = "Text",
                    PropertyName = "a.Text"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Words",
                    PropertyName = "a.Words"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(bool),
                    DisplayName = "Non-descriptive",
                    PropertyName = "a.NonDescriptiveText"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Links",
                    PropertyName = "a.Links"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Unique Links",
                    PropertyName = "a.UniqueLinks"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Linking URLs",
                    PropertyName = "a.LinkingUrls"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Target URLs",
                    PropertyName = "a.TargetUrls"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Navigation",
                    PropertyName = "a.NavigationLinks"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Content",
                    PropertyName = "a.ContentLinks"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Image",
                    PropertyName = "a.ImageLinks"
                },
                new()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = typeof(int),
                    DisplayName = "Nofollow",
                    PropertyName = "a.NofollowLinks"
                }
            }
        };

        // Sponsored and UGC counts are added only when isInternal is false, which gives 13 columns
        // instead of 11.
        if (!isInternal)
        {
            column.Columns.Add(new ExplorerColumn
            {
                QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                Type = typeof(int),
                DisplayName = "Sponsored",
                PropertyName = "a.SponsoredLinks"
            });
            column.Columns.Add(new ExplorerColumn
            {
                QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                Type = typeof(int),
                DisplayName = "UGC",
                PropertyName = "a.UgcLinks"
            });
        }

        columns.Add(column);

        var filters = new List<QueryFilter>();

        // Every property name of the group becomes the selection, so each column is routed to
        // "Selected" rather than to its group name.
        var selectedColumns = column.Columns.Select(e => e.PropertyName).ToList();

        // add selected columns to the top, maintaining original order...
        AddSelectedColumns(selectedColumns, filters, columns);

        // add required defaults to front
        if (filters.All(f => !string.Equals(f.Label, "Text", StringComparison.Ordinal)))
        {
            // Index 0 puts Text ahead of the selected columns. The check goes by Label, so a
            // filter already labelled "Text" prevents a second one.
            filters.Insert(0, new QueryFilter(new Column { DisplayName = "Text", PropertyName = "a.Text", Type = typeof(string) }, "Selected"));
        }

        // Runs after the selected pass and the Text insert, so group filters always come after
        // them in the list.
        AddGroups(selectedColumns, filters, columns);

        return filters;
    }

    /// <summary>
    /// Appends each column whose PropertyName differs from every selected name, under the group's
    /// Name, then recurses into SubGroups depth first. A null or empty selection adds nothing at
    /// that level, but recursion still runs. One empty or null entry in the selection makes the All
    /// check fail for every column, so nothing is added. Filters already in the list are not
    /// checked.
    /// </summary>
    private static void AddGroups(
  List<string> columns,
  List<QueryFilter> filters,
  List<ExplorerColumnGroup> groups)
    {
        if (groups is null || groups.Count == 0)
        {
            return;
        }

        foreach (var reportGroup in groups)
        {
            if (columns is not null && columns.Count > 0 && reportGroup.Columns is not null &&
                reportGroup.Columns.Count > 0)
            {
                foreach (var column in reportGroup.Columns)
                {
                    if (columns.All(c =>
                            !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) &&
                            !string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        filters.Add(new QueryFilter(column, reportGroup.Name));
                    }
                }
            }

            AddGroups(columns, filters, reportGroup.SubGroups);
        }
    }

    /// <summary>
    /// Appends a "Selected" filter for each column whose PropertyName equals some non-empty
    /// selected name. It walks the groups and then their SubGroups depth first, so the output
    /// follows the group tree, not the order of the selection list. A null or empty selection or
    /// group list adds nothing. The same name in two groups yields two filters.
    /// </summary>
    private static void AddSelectedColumns(
  List<string> columns,
  List<QueryFilter> filters,
  List<ExplorerColumnGroup> groups)
    {
        if (columns is null || columns.Count == 0 || groups is null || groups.Count == 0)
        {
            return;
        }

        foreach (var reportGroup in groups)
        {
            if (reportGroup.Columns is not null && reportGroup.Columns.Count > 0)
            {
                foreach (var column in reportGroup.Columns)
                {
                    if (columns.Any(c =>
                            !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) &&
                            string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        filters.Add(new QueryFilter(column, "Selected"));
                    }
                }
            }

            AddSelectedColumns(columns, filters, reportGroup.SubGroups);
        }
    }
}
