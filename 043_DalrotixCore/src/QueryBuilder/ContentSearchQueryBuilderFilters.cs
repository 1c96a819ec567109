/*
 * Builds the filter list for a content-search query view. Content search items rebuilt from the
 * process database session and crawl settings become one "Content Search" group of int count
 * columns, placed ahead of the crawl's internal-URL column groups. With no items the result is an
 * empty list. Otherwise the search columns are gathered under "Selected", a URL filter is put in
 * front if missing, and AddGroups appends the remaining columns under their group names. Both
 * walks recurse into subgroups and skip any property already added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder;

public class ContentSearchQueryBuilderFilters
{
    public static List<QueryFilter> Build(
        IProcessDatabaseSession processDatabaseSession,
        WebsiteAuditCrawl websiteAuditCrawl,
        List<string>? selectedColumns)
    {
        var columns = DataBuilder.ColumnsGroups<UrlResource>(ReportUrlScope.Internal, websiteAuditCrawl);

        var filters = new List<QueryFilter>();

        var contentSearchItems = ContentSearcher.RebuildContentSearchItems(processDatabaseSession, websiteAuditCrawl.Settings);

        // With a null or empty item list nothing below runs, so not even the URL filter is
        // returned.
        if (contentSearchItems is not null && contentSearchItems.Count > 0)
        {
            var column = new ExplorerColumnGroup
            {
                Name = "Content Search",
                Columns = new List<ExplorerColumn>()
            };

            // Ordinal set of the join aliases already turned into columns.
            var distinctItems = new HashSet<string>(StringComparer.Ordinal);

            foreach (var searchItem in contentSearchItems)
            {
                // Items sharing an alias give a single column, named by the first such item's
                // DisplayName, with property csd{alias}.Count.
                var columnAlias = searchItem.JoinAlias();

                // only add it once
                if (!distinctItems.Contains(columnAlias))
                {
                    distinctItems.Add(columnAlias);

                    column.Columns.Add(new ExplorerColumn()
                    {
                        QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                        Type = typeof(int),
                        DisplayName = searchItem.DisplayName(),
                        PropertyName = $"csd{columnAlias}.Count"
                    });
                }
            }

            columns.Insert(0, column);

            // These property names, not the caller's selection, are what both walks below receive,
            // so "Selected" holds exactly the search columns.
            var selectedColumnFilters = column.Columns.Select(e => e.PropertyName).ToList();

            if (selectedColumns is null)
            {
                selectedColumns = new List<string>();
            }
            // A non-null caller list is changed in place and gains these names.
            selectedColumns.AddRange(selectedColumnFilters);

            // add selected columns to the top, maintaining original order...
            AddSelectedColumns(selectedColumnFilters, filters, columns);

            // add required defaults to front
            if (filters.All(f => !string.Equals(f.Label, "URL", StringComparison.Ordinal)))
            {
                // Put at position 0 so URL leads the list, unless a filter labelled URL already
                // exists.
                filters.Insert(0, new QueryFilter(new Column { DisplayName = "URL", PropertyName = "u.Url", Type = typeof(string) }, "Selected"));
            }

            // Runs after the selected walk so the Id check stops the search columns from
            // reappearing; all other columns take their group's name as label.
            AddGroups(selectedColumnFilters, filters, columns);
        }

        return filters;
    }

    /// <summary>
    /// A null or empty columns list adds nothing at this level, though SubGroups are still visited.
    /// Otherwise each column whose PropertyName is absent from columns is added, and a null or
    /// empty entry or PropertyName makes the column be skipped.
    /// </summary>
    private static void AddGroups(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
    {
        if (groups is null || groups.Count == 0)
        {
            return;
        }

        foreach (var reportGroup in groups)
        {
            if (columns is not null && columns.Count > 0 && reportGroup.Columns is not null && reportGroup.Columns.Count > 0)
            {
                foreach (var column in reportGroup.Columns)
                {
                    if (columns.All(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && !string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        if (filters.All(f => !string.Equals(f.Id, column.PropertyName, StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, reportGroup.Name));
                        }
                    }
                }
            }

            AddGroups(columns, filters, reportGroup.SubGroups);
        }
    }

    /// <summary>
    /// Adds a "Selected" filter for each column whose PropertyName is in columns, depth-first
    /// through SubGroups in group order, skipping a property that already has a filter. It returns
    /// at once if either list is null or empty.
    /// </summary>
    private static void AddSelectedColumns(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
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
                    if (columns.Any(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        if (filters.All(f => !string.Equals(f.Id, column.PropertyName, StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, "Selected"));
                        }
                    }
                }
            }

            AddSelectedColumns(columns, filters, reportGroup.SubGroups);
        }
    }
}
