/*
 * Builds a fixed query builder filter list for a spelling errors table, with six columns under the
 * group Spelling Errors. Every column's property name is treated as selected, so all six come out
 * labelled Selected and the trailing AddGroups pass adds nothing. A Total column on s.Count is put
 * first only when no filter already has the label Total. The two helpers follow the same recursive
 * walk as in the segment builder, without a duplicate Id check.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder;

public class SpellingErrorsQueryBuilderFilters
{
    public static List<QueryFilter> Build()
    {
        var groups = new List<ExplorerColumnGroup>();

        var segmentGroup = new ExplorerColumnGroup { Name = "Spelling Errors", Columns = new List<ExplorerColumn>() };

        segmentGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "Word", PropertyName = "s.Word" });
        segmentGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(int), DisplayName = "Total", PropertyName = "s.Count" });
        segmentGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "URLs", PropertyName = "s.Urls" });
        segmentGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(decimal), DisplayName = "Language Code", PropertyName = "s.LanguageCode" });
        segmentGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "Example URL", PropertyName = "s.ExampleUrl" });
        segmentGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "Suggestions", PropertyName = "s.Suggestions" });

        groups.Add(segmentGroup);

        var queryFilters = new List<QueryFilter>();
        // Taking the names from segmentGroup alone covers everything, because it is the only group
        // in groups.
        var excludePropertyNames = segmentGroup.Columns.Select(e => e.PropertyName).ToList();

        AddSelectedColumns(excludePropertyNames, queryFilters, groups);

        // The check is on Label alone, compared ordinally; whether a filter on s.Count already
        // exists is not checked.
        if (queryFilters.All(f => !string.Equals(f.Label, "Total", StringComparison.Ordinal)))
        {
            var addCol = new Column
            {
                DisplayName = "Total",
                PropertyName = "s.Count",
                Type = typeof(string)
            };

            queryFilters.Insert(0, new(addCol, "Selected"));
        }

        // Every column name is in the list, so this pass adds nothing.
        AddGroups(excludePropertyNames, queryFilters, groups);

        return queryFilters;
    }

    static void AddGroups(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
    {
        if (groups == null || groups.Count == 0)
        {
            return;
        }

        foreach (var group in groups)
        {
            // Requires a non-empty list; a column passes only if its property name is non-empty
            // and differs from every listed name, and it is then labelled with its group name.
            if (columns != null && columns.Count > 0 && group.Columns is not null && group.Columns.Count > 0)
            {
                foreach (var column in group.Columns)
                {
                    if (columns.All(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && !string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        filters.Add(new QueryFilter(column, group.Name));
                    }
                }
            }

            AddGroups(columns, filters, group.SubGroups);
        }
    }

    /// <summary>
    /// Adds each column whose property name is listed, labelled Selected, and descends into
    /// SubGroups; nothing is added when columns or groups is null or empty.
    /// </summary>
    static void AddSelectedColumns(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
    {
        if (columns == null || columns.Count == 0 || groups == null || groups.Count == 0)
        {
            return;
        }

        foreach (var group in groups)
        {
            if (group.Columns is not null && group.Columns.Count > 0)
            {
                foreach (var column in group.Columns)
                {
                    if (columns.Any(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        filters.Add(new QueryFilter(column, "Selected"));
                    }
                }
            }

            AddSelectedColumns(columns, filters, group.SubGroups);
        }
    }
}
