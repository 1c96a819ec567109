/*
 * Builds a fixed query-builder filter list for link data. A single "Link" group of fourteen
 * columns is defined, and all of its property names are passed as the selection.
 * AddSelectedColumns therefore emits every column labelled "Selected", in declaration order. A
 * "Linking URL" filter is inserted first when no filter has that label, and AddGroups then runs
 * with the same names, which adds nothing for this group.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder;

public class LinkQueryBuilderFilters
{
    public static List<QueryFilter> Build()
    {
        var groups = new List<ExplorerColumnGroup>();

        var linkGroup = new ExplorerColumnGroup { Name = "Link", Columns = new List<ExplorerColumn>() };

        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(CrawlStatus), DisplayName = "Crawl Status", PropertyName = "l.CrawlStatus" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "Target URL", PropertyName = "l.Href" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(decimal), DisplayName = "Target URL Rank (UR)", PropertyName = "l.HrefUrlRank" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "Linking URL", PropertyName = "l.ReferringUrl" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(decimal), DisplayName = "Linking URL Rank (UR)", PropertyName = "l.ReferringUrlRank" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(string), DisplayName = "Anchor Text", PropertyName = "l.AnchorText" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(bool), DisplayName = "Nofollow", PropertyName = "l.IsNofollow" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(bool), DisplayName = "Sponsored", PropertyName = "l.IsSponsored" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(bool), DisplayName = "UGC", PropertyName = "l.IsUgc" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(bool), DisplayName = "Image", PropertyName = "l.IsImage" });
        // Unlike the other Is* columns, IsJavaScript is typed JavaScriptLinkStatus rather than
        // bool.
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(JavaScriptLinkStatus), DisplayName = "JavaScript", PropertyName = "l.IsJavaScript" });
        // Location is typed by the LinkLocation enum, not by string.
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(LinkLocation), DisplayName = "Location", PropertyName = "l.Location" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(bool), DisplayName = "Internal", PropertyName = "l.IsInternal" });
        linkGroup.Columns.Add(new ExplorerColumn { QueryFilterAttribute = new QueryFilterAttribute(""), Type = typeof(bool), DisplayName = "Malformed", PropertyName = "l.IsMalformed" });

        groups.Add(linkGroup);

        var queryFilters = new List<QueryFilter>();
        // The same list serves as the selection for AddSelectedColumns and as the exclusion list
        // for AddGroups.
        var excludePropertyNames = linkGroup.Columns.Select(e => e.PropertyName).ToList();

        AddSelectedColumns(excludePropertyNames, queryFilters, groups);

        // The fallback duplicates the l.ReferringUrl column and takes position 0 only if no filter
        // is already labelled "Linking URL".
        if (queryFilters.All(f => !string.Equals(f.Label, "Linking URL", StringComparison.Ordinal)))
        {
            var addCol = new Column
            {
                DisplayName = "Linking URL",
                PropertyName = "l.ReferringUrl",
                Type = typeof(string)
            };

            queryFilters.Insert(0, new(addCol, "Selected"));
        }

        // Each link column's PropertyName is in the list, so the All test fails for every column
        // and no group-labelled filters are added.
        AddGroups(excludePropertyNames, queryFilters, groups);

        return queryFilters;
    }

    /// <summary>
    /// Adds, under its group's name, each column whose PropertyName matches none of the given
    /// names, recursing into SubGroups. A null or empty name list adds nothing, and so does any
    /// null or empty entry. Nothing here checks for an existing filter with the same Id.
    /// </summary>
    static void AddGroups(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
    {
        if (groups == null || groups.Count == 0)
        {
            return;
        }

        foreach (var group in groups)
        {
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
    /// Adds, labelled "Selected", each column whose PropertyName ordinally equals one of the names,
    /// walking groups in order and recursing into SubGroups. A null or empty name list or group
    /// list returns at once, and filters are appended without checking Ids.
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
