/*
 * Builds a fixed query builder filter list of four URL columns: URL, Title, Indexable Status and
 * Crawl Status. All four property names are treated as selected, so AddSelectedColumns emits each
 * under the label Selected, and AddGroups, which skips listed names, adds none of them. A URL
 * filter is put first only when no filter is labelled URL. Unlike the snippet builder, neither
 * helper checks for an existing filter with the same Id.
 */
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder;

public class SegmentQueryBuilderFilters
{
    /// <summary>
    /// The explorerType argument does not change the result; every call returns the same filters.
    /// </summary>
    public static List<QueryFilter> Build(StructuredDataExplorerType explorerType)
    {
        var groups = new List<ExplorerColumnGroup>();

        var urlGroup = new ExplorerColumnGroup { Name = "URL", Columns = new List<ExplorerColumn>() };
        urlGroup.Columns.Add(new() { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "URL", PropertyName = "u.Url" });
        urlGroup.Columns.Add(new() { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "Title", PropertyName = "u.Title" });
        urlGroup.Columns.Add(new() { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(Dalrotix.Core.WebsiteAuditor.Indexability.IndexableStatus), DisplayName = "Indexable Status", PropertyName = "u.IndexableStatus" });
        urlGroup.Columns.Add(new() { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(Dalrotix.Core.Crawler.CrawlStatus), DisplayName = "Crawl Status", PropertyName = "u.CrawlStatus" });

        groups.Add(urlGroup);

        var queryFilters = new List<QueryFilter>();

        // Flattens the property names of every group; with the single group this gives the four
        // u.* names.
        var excludePropertyNames = groups.SelectMany(c => c.Columns.Select(e => e.PropertyName)).ToList();

        AddSelectedColumns(excludePropertyNames, queryFilters, groups);

        // Only the Label is compared here, so a u.Url filter that has another label does not
        // prevent the insertion.
        if (queryFilters.All(f => !string.Equals(f.Label, "URL", StringComparison.Ordinal)))
        {
            var addCol = new Column
            {
                DisplayName = "URL",
                PropertyName = "u.Url",
                Type = typeof(string)
            };

            queryFilters.Insert(0, new(addCol, "Selected"));
        }


        // Given the same list, this pass finds every column already listed and adds nothing from
        // the URL group.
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
            // An empty list adds nothing at this level, but subgroups are still visited.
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
                    // A column is added once per group visit even if its name is listed twice,
                    // because Any stops at the first match.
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
