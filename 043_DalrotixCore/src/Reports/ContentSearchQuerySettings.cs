/*
 * Collects what a content-search query needs: an optional rule tree, predicates, columns and
 * sorts. The add methods merge their input. A predicate with an existing field overwrites that
 * entry, while columns and sorts whose name or field is already present are ignored. Init does its
 * work once, giving a default descending sort on csd0.Count when no sort was set and adding
 * columns hinted by the predicates. New settings start with the Id, UrlHash and Url columns of
 * UrlResource.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Collections.Generic;
using System.Linq;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;

namespace Dalrotix.Core.Reports;

public sealed class ContentSearchQuerySettings
{
    /// <summary>
    /// Makes Init do its work only on the first call, so repeated executions do not redo the
    /// default sort or the hinted columns.
    /// </summary>
    private bool _initialized;
    public Rule Rule { get; set; }
    
    /// <summary>
    /// Gets or sets the list of definitions to be shown as filters, segments and tabs by type in the query builder interface.
    /// </summary>
    public List<Predicate> Predicates { get; set; }

    /// <summary>
    /// Gets or sets the list of columns (and their relevant details) used to display data in the query builder interface,
    /// and any exported reports created from query builder results.
    /// </summary>
    public List<ExplorerColumn> Columns { get; set; }

    /// <summary>
    /// Gets or sets the list of sort definitions applied to query builder results.
    /// </summary>
    public List<Sort> Sort { get; set; }

    /// <summary>
    /// AddColumn rejects every column while this list is null or empty, and uses it to name csd
    /// columns.
    /// </summary>
    public List<ContentSearchItem> SearchItems { get; }

    public ContentSearchQuerySettings(
        Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl,
        List<ContentSearchItem> searchItems)
    {
        SearchItems = searchItems;
        
        Predicates = new List<Predicate>();
        // These three columns are selected in every query unless Columns is replaced.
        Columns = new List<ExplorerColumn>
        {
            new() {PropertyName = "u.Id"},
            new() {PropertyName = "u.UrlHash"},
            new() {DisplayName = "Url", PropertyName = "u.Url"},
        };
        Sort = new List<Sort>();
    }
    
    /// <summary>
    /// A null rule is ignored, so this never clears an existing rule; a non-null rule replaces it.
    /// </summary>
    public void AddRule(Rule rule)
    {
        if (rule == null)
        {
            return;
        }
        
        Rule = rule;
    }

    /// <summary>
    /// Fields compare ordinally. On a match, the operator and value are copied onto the existing
    /// predicate, so that object stays in place and the later values win.
    /// </summary>
    public void AddPredicate(Predicate predicateToAdd)
    {
        if (predicateToAdd == null)
        {
            return;
        }

        foreach (var predicate in Predicates)
        {
            if (string.Equals(predicate.Field, predicateToAdd.Field, StringComparison.Ordinal) == false)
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
        // Null or empty input adds nothing; otherwise each item goes through AddPredicate's merge.
        if (predicatesToAdd.HasItems() == false)
        {
            return;
        }

        foreach (var predicate in predicatesToAdd)
        {
            AddPredicate(predicate);
        }
    }

    public void AddColumn(ExplorerColumn columnToAdd)
    {
        // Columns are refused when there are no search items, the property name is empty, or a
        // column with the same name already exists.
        if (SearchItems == null || SearchItems.Count == 0 || columnToAdd == null || columnToAdd.PropertyName.IsNullOrEmpty() || Columns.Any(c => string.Equals(c.PropertyName, columnToAdd.PropertyName, StringComparison.Ordinal)))
        {
            return;
        }

        // A csd column without a display name takes the matching term's DisplayName(), for example
        // the term whose JoinAlias is 0 for csd0.Count. With no match, it is added unnamed.
        if (columnToAdd.PropertyName.StartsWith("csd", StringComparison.Ordinal) && columnToAdd.DisplayName.IsNullOrEmpty())
        {
            var searchItem = SearchItems?.FirstOrDefault(s => string.Equals("csd" + s.JoinAlias() + ".Count", columnToAdd.PropertyName, StringComparison.Ordinal));
            if (searchItem != null)
            {
                columnToAdd.DisplayName = searchItem.DisplayName();
            }
        }
        
        Columns.Add(columnToAdd);
    }

    public void AddColumns(IEnumerable<ExplorerColumn> columnsToAdd)
    {
        if (!columnsToAdd.HasItems())
        {
            return;
        }

        foreach (var column in columnsToAdd)
        {
            AddColumn(column);
        }
    }

    public void AddColumnsByName(IEnumerable<string> columnNamesToAdd)
    {
        if (!columnNamesToAdd.HasItems())
        {
            return;
        }

        // Wraps each name in a column that has no display name, so csd columns get theirs from
        // AddColumn.
        var columns = columnNamesToAdd.Select(c => new ExplorerColumn { PropertyName = c });
        AddColumns(columns);
    }

    public void AddSort(Sort sortToAdd)
    {
        if (sortToAdd == null)
        {
            return;
        }

        // Only the first sort for a given field is kept; later ones are ignored.
        if (Sort.Any(s => string.Equals(s.Field, sortToAdd.Field, StringComparison.Ordinal)))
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

        foreach (var sort in sortsToAdd)
        {
            AddSort(sort);
        }
    }

    public void Init()
    {
        if (_initialized)
        {
            return;
        }

        if (!Sort.HasItems())
        {
            var s = new Sort { Field = "csd0.Count", Operator = SortOperator.Desc };
            Sort = new List<Sort> { s };
        }

        // Hinted column names are derived from the predicates against the Link type and go through
        // AddColumn, so duplicates and the search-item check still apply.
        var columnsFromPredicates = DataBuilder.HintColumns<Link>(Predicates);
        AddColumnsByName(columnsFromPredicates);

        _initialized = true;
    }
}
