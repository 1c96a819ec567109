/*
 * Builds the query builder's filter list for the JavaScript snippet explorer. Build names each
 * snippet summary after the crawl setting that has the same key hash. It turns the remaining
 * summaries into string columns of a new group, places that group ahead of the internal URL column
 * groups, and marks every snippet column as selected. AddSelectedColumns then emits the selected
 * columns labelled Selected, a URL filter is put first when no filter is labelled URL, and
 * AddGroups appends the other columns under their group names. Both helpers walk subgroups
 * recursively and skip a column whose property name already equals a filter Id.
 */
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.QueryBuilder;

public class JavaScriptSnippetQueryBuilderFilters
{
    public static List<QueryFilter> Build(WebsiteAuditCrawl websiteAuditCrawl, List<string> selectedColumns, List<JavaScriptSnippetSummary> snippetSummaries)
    {
        // Starts from the column groups for internal URL resources of this crawl; the snippet
        // group is added to this same list further down.
        var groups = DataBuilder.ColumnsGroups<WebsiteAuditor.Urls.UrlResource>(Dalrotix.WebsiteAuditor.Reporting.ReportUrlScope.Internal, websiteAuditCrawl);

        var group = new ExplorerColumnGroup { Name = "JavaScript Snippets", Columns = new List<ExplorerColumn>() };


        var allSnippets = websiteAuditCrawl.Settings.JavaScriptSnippetItems;

        // Key hashes are generated on every configured snippet before the lookup below, which
        // compares GetKeyHash against each summary's KeyHash.
        foreach (var item in allSnippets)
        {
            item.GenerateKeyHash();
        }

        // The summary objects are changed in place; a summary with no matching snippet keeps
        // whatever header and column names it already had.
        foreach (var result in snippetSummaries)
        {
            var matchingSnippet = allSnippets.FirstOrDefault(c => c.GetKeyHash() == result.KeyHash);
            if (matchingSnippet != null)
            {
                result.ColumnHeader = matchingSnippet.Name;
                result.ColumnNames = matchingSnippet.ColumnNames;
            }
        }

        // Removes from the caller's list every summary still without a header, for example one
        // whose key hash matched no snippet, so no column is built for it.
        snippetSummaries.RemoveAll(e => string.IsNullOrEmpty(e.ColumnHeader));

        // suffix numbers the remaining summaries from 1, so property names are positional: with a
        // first summary having column names [a, b] and a second having none, the columns become
        // js1.column0, js1.column1 and js2.value.
        int suffix = 0;
        foreach (var snippetResult in snippetSummaries)
        {
            suffix++;

            var type = GetColumnType(snippetResult);

            // A summary with column names gives one column per name; otherwise it gives a single
            // column titled with the snippet name.
            if (snippetResult.ColumnNames is not null && snippetResult.ColumnNames.Count > 0)
            {
                for (var i = 0; i < snippetResult.ColumnNames.Count; i++)
                {
                    group.Columns.Add(new ExplorerColumn()
                    {
                        QueryFilterAttribute = new Dalrotix.WebsiteAuditor.Reporting.QueryFilterAttribute(""),
                        Type = type,
                        DisplayName = snippetResult.ColumnNames[i],
                        PropertyName = $"js{suffix}.column{i}"
                    });
                }
            }
            else
            {
                group.Columns.Add(new ExplorerColumn()
                {
                    QueryFilterAttribute = new Dalrotix.WebsiteAuditor.Reporting.QueryFilterAttribute(""),
                    Type = type,
                    DisplayName = snippetResult.ColumnHeader,
                    PropertyName = $"js{suffix}.value"
                });
            }
        }

        // Putting the snippet group first makes both recursive passes visit its columns before the
        // URL resource groups.
        groups.Insert(0, group);

        var queryFilters = new List<QueryFilter>();

        var excludePropertyNames = group.Columns.Select(e => e.PropertyName).ToList();

        // A list passed in by the caller is extended in place with the snippet property names
        // below; a null list is replaced with an empty one first.
        if (selectedColumns == null)
        {
            selectedColumns = new List<string>();
        }

        // If we don't do this, anything that is set only to $excludePropertyNames will break the query builder, because they won't be found
        selectedColumns.AddRange(excludePropertyNames);

        // Every snippet column is now in selectedColumns, so all of them come out labelled
        // Selected, together with any caller-selected columns, in group order.
        AddSelectedColumns(selectedColumns, queryFilters, groups);

        // The label check is exact and ordinal; when no filter carries the label URL, a u.Url
        // column labelled Selected is inserted at the front.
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

        AddGroups(selectedColumns, queryFilters, groups);

        return queryFilters;
    }

    /// <summary>
    /// Adds every column whose property name is not in columns, labelled with its group name,
    /// recursing into subgroups. A null columns list adds nothing at this level but still
    /// recurses.
    /// </summary>
    static void AddGroups(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
    {
        if (groups == null || groups.Count == 0)
        {
            return;
        }

        foreach (var group in groups)
        {
            if (columns != null && group.Columns is not null && group.Columns.Count > 0)
            {
                foreach (var column in group.Columns)
                {
                    // With a non-empty list, a column with an empty property name is never added;
                    // with an empty list All is true, so every column not already present is
                    // added.
                    if (columns.All(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && !string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        if (filters.Any(f => string.Equals(f.Id, column.PropertyName, StringComparison.Ordinal)))
                        {
                            continue;
                        }

                        filters.Add(new QueryFilter(column, group.Name));
                    }
                }
            }

            AddGroups(columns, filters, group.SubGroups);
        }
    }

    /// <summary>
    /// Every snippet column is typed as string; the summary argument is not consulted.
    /// </summary>
    internal static Type GetColumnType(JavaScriptSnippets.JavaScriptSnippetSummary summary)
    {
        return typeof(string);
    }

    /// <summary>
    /// Adds each column whose property name appears in columns, labelled Selected, in group order
    /// and descending into SubGroups; nothing is added when columns or groups is null or empty.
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
                        if (filters.Any(f => string.Equals(f.Id, column.PropertyName, StringComparison.Ordinal)))
                        {
                            continue;
                        }

                        filters.Add(new QueryFilter(column, "Selected"));
                    }
                }
            }

            AddSelectedColumns(columns, filters, group.SubGroups);
        }
    }
}
