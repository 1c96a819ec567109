/*
 * Holds the filter, column and sort choices for a content-extraction report and normalizes them as
 * they are added. Predicates are unique per field with the newest value winning, columns are
 * unique per property name, and sorts are unique per field with the first one winning. The query
 * calls Init before it builds SQL; Init adds a default sort and hint columns on its first call
 * only.
 */
using Dalrotix.Common.Extensions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports;

public sealed class ContentExtractionQuerySettings
{
    public Rule? Rule { get; set; }
    public List<Predicate> Predicates { get; set; }
    public List<ExplorerColumn> Columns { get; set; }
    public List<Sort> Sort { get; set; }

    /// <summary>
    /// Makes Init act only once, so repeated Execute calls keep the defaults from the first call.
    /// </summary>
    private bool _initialized;

    public ContentExtractionQuerySettings(
        WebsiteAuditCrawl websiteAuditCrawl)
    {
        Predicates =
        [
        ];

        // These three defaults make Columns non-empty, so the query includes only the extraction
        // columns named here unless this list is cleared.
        Columns =
        [
            new()
            {
                PropertyName = "u.Id"
            },
            new()
            {
                PropertyName = "u.UrlHash"
            },
            new()
            {
                DisplayName = "Url",
                PropertyName = "u.Url"
            }
        ];

        Sort =
        [
        ];
    }

    /// <summary>
    /// A null rule keeps the current one; a non-null rule replaces it.
    /// </summary>
    public void AddRule(Rule? rule)
    {
        if (rule == null)
        {
            return;
        }

        Rule = rule;
    }

    /// <summary>
    /// A predicate on a field already present overwrites that predicate's operator and value in
    /// place, keeping its position. Otherwise it is appended.
    /// </summary>
    public void AddPredicate(Predicate? predicateToAdd)
    {
        if (predicateToAdd is null)
        {
            return;
        }

        foreach (var predicate in Predicates)
        {
            if (!string.Equals(
                    predicate.Field,
                    predicateToAdd.Field,
                    StringComparison.Ordinal))
            {
                continue;
            }

            predicate.PredicateOperator = predicateToAdd.PredicateOperator;
            predicate.Value = predicateToAdd.Value;

            return;
        }

        Predicates.Add(predicateToAdd);
    }

    public void AddPredicates(IEnumerable<Predicate> predicatesToAdd)
    {
        if (!predicatesToAdd.HasItems())
        {
            return;
        }

        foreach (var predicateToAdd in predicatesToAdd)
        {
            AddPredicate(predicateToAdd);
        }
    }

    /// <summary>
    /// Null, empty-name and duplicate columns are ignored, so the first column with a given name
    /// keeps its settings.
    /// </summary>
    public void AddColumn(ExplorerColumn columnToAdd)
    {
        if (columnToAdd == null || columnToAdd.PropertyName.IsNullOrEmpty())
        {
            return;
        }

        if (Columns.Any(c => string.Equals(
                c.PropertyName,
                columnToAdd.PropertyName,
                StringComparison.Ordinal)))
        {
            return;
        }

        Columns.Add(columnToAdd);
    }

    public void AddColumns(IEnumerable<ExplorerColumn> columnsToAdd)
    {
        if (!columnsToAdd.HasItems())
        {
            return;
        }

        foreach (var columnToAdd in columnsToAdd)
        {
            AddColumn(columnToAdd);
        }
    }

    public void AddColumnsByName(IEnumerable<string> columnNamesToAdd)
    {
        if (!columnNamesToAdd.HasItems())
        {
            return;
        }

        var columns = columnNamesToAdd.Select(c => new ExplorerColumn
        {
            PropertyName = c
        });

        AddColumns(columns);
    }

    /// <summary>
    /// A second sort on the same field is ignored, unlike predicates, where the newer value wins.
    /// </summary>
    public void AddSort(Sort sortToAdd)
    {
        if (sortToAdd is null)
        {
            return;
        }

        if (Sort.Any(s => string.Equals(
                s.Field,
                sortToAdd.Field,
                StringComparison.Ordinal)))
        {
            return;
        }

        Sort.Add(sortToAdd);
    }

    public void AddSorts(IEnumerable<Sort> sortsToAdd)
    {
        if (!sortsToAdd.HasItems())
        {
            return;
        }

        foreach (var sortToAdd in sortsToAdd)
        {
            AddSort(sortToAdd);
        }
    }

    public void Init()
    {
        if (_initialized)
        {
            return;
        }

        // Default sort is sdo.Type ascending; the query applies it only if a column with exactly
        // that name is selected.
        if (!Sort.HasItems())
        {
            var sort = new Sort
            {
                Field = "sdo.Type",
                Operator = SortOperator.Asc
            };

            Sort =
            [
                sort
            ];
        }

        // Adds the column names that DataBuilder.HintColumns returns for the current predicates,
        // with duplicates dropped by AddColumn.
        var columnNames = DataBuilder.HintColumns<Link>(Predicates);
        AddColumnsByName(columnNames);

        _initialized = true;
    }
}
