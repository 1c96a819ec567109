using Dalrotix.Common.Extensions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports;

public class StructuredDataQueryResults
{
    public int Total { get; set; }
    public string? Error { get; set; }
    public IEnumerable<object>? Items { get; set; }
    public IEnumerable<string>? Headers { get; set; }
    public IEnumerable<string>? Columns { get; set; }
    public StructuredDataQuerySettings? Settings { get; set; }
}

/// <summary>
/// Holds the explorer filters, columns and sorts; the Add methods remove duplicates by exact,
/// case-sensitive field name.
/// </summary>
public sealed class StructuredDataQuerySettings
{
    public Rule? Rule { get; set; } = null;
    public List<Predicate> Predicates { get; set; }
    public List<ExplorerColumn> Columns { get; set; }
    public List<Sort> Sort { get; set; }
    public bool Distinct { get; set; }
    public bool NotIn { get; set; }
    public StructuredDataExplorerType ExplorerType { get; set; }

    public StructuredDataQuerySettings(WebsiteAuditCrawl websiteAuditCrawl, StructuredDataExplorerType explorerType, bool urlsOnly)
    {
        ExplorerType = explorerType;
        // Distinct is on by default, so results are grouped per entity unless a caller clears it.
        Distinct = true;
        Predicates = new List<Predicate>();
        Columns = new List<ExplorerColumn>
        {
            new ExplorerColumn { PropertyName = "u.Id" },
            new ExplorerColumn { PropertyName = "u.UrlHash" },
            new ExplorerColumn { DisplayName = "Url", PropertyName = "u.Url" }
        };
        // When urlsOnly is set, only the three UrlResource identity columns are kept.
        if (!urlsOnly)
        {
            if (ExplorerType == StructuredDataExplorerType.Object)
            {
                Columns.Add(new ExplorerColumn { DisplayName = "@id", PropertyName = "sdo.EntityId" });
                Columns.Add(new ExplorerColumn { DisplayName = "AutoEntityId", PropertyName = "sdo.AutoEntityId" });
                Columns.Add(new ExplorerColumn { DisplayName = "Schema Type", PropertyName = "sdo.SchemaType" });
                Columns.Add(new ExplorerColumn { DisplayName = "Search Feature", PropertyName = "sdo.GoogleSearchFeature" });
                Columns.Add(new ExplorerColumn { DisplayName = "Format", PropertyName = "sdo.Format" });
                Columns.Add(new ExplorerColumn { DisplayName = "Schema Errors", PropertyName = "sdo.SchemaValidationErrors" });
                Columns.Add(new ExplorerColumn { DisplayName = "Google Errors", PropertyName = "sdo.GoogleValidationErrors" });
                Columns.Add(new ExplorerColumn { DisplayName = "Google Warnings", PropertyName = "sdo.GoogleValidationWarnings" });
            }
            else
            {
                Columns.Add(new ExplorerColumn { DisplayName = "Schema Type", PropertyName = "sdp.SchemaType" });
                Columns.Add(new ExplorerColumn { DisplayName = "Search Feature", PropertyName = "sdp.GoogleSearchFeature" });
                Columns.Add(new ExplorerColumn { DisplayName = "Name", PropertyName = "sdp.Name" });
                Columns.Add(new ExplorerColumn { DisplayName = "Error", PropertyName = "sdp.Error" });
                Columns.Add(new ExplorerColumn { DisplayName = "Value", PropertyName = "sdp.Value" });
            }
        }
        Sort = new List<Sort>();
    }

    /// <summary>
    /// A null rule leaves any existing rule in place instead of clearing it.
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
    /// Adds a predicate to the existing list, replacing any existing predicates with the same name with this one.
    /// </summary>
    /// <param name="predicateToAdd">The predicate to add.</param>
    public void AddPredicate(Predicate predicateToAdd)
    {
        if (predicateToAdd == null)
        {
            return;
        }

        // Replace existing predicate with the same field
        foreach (var existing in Predicates)
        {
            if (string.Equals(existing.Field, predicateToAdd.Field, StringComparison.Ordinal))
            {
                // The existing Predicate instance is changed in place, so any other holder of that
                // object sees the new operator and value.
                existing.PredicateOperator = predicateToAdd.PredicateOperator;
                existing.Value = predicateToAdd.Value;
                return;
            }
        }

        // Otherwise just add
        Predicates.Add(predicateToAdd);
    }

    /// <summary>
    /// Adds a list of predicates to the existing list, replacing any existing predicates with the same name with the new one.
    /// </summary>
    /// <param name="predicatesToAdd">The list of predicates to add.</param>
    public void AddPredicates(IEnumerable<Predicate>? predicatesToAdd)
    {
        if (!predicatesToAdd.HasItems())
        {
            return;
        }

        foreach (var pred in predicatesToAdd)
        {
            AddPredicate(pred);
        }
    }

    /// <summary>
    /// Adds a column to the existing list of columns if it's not already present.
    /// </summary> 
    /// <param name="columnToAdd">The column to add.</param>
    public void AddColumn(ExplorerColumn? columnToAdd)
    {
        if (columnToAdd == null || columnToAdd.PropertyName.IsNullOrEmpty())
        {
            return;
        }

        // Check for an existing column with a matching PropertyName
        if (Columns.Any(c => string.Equals(c.PropertyName, columnToAdd.PropertyName, StringComparison.Ordinal)))
        {
            return;
        }

        Columns.Add(columnToAdd);
    }

    /// <summary>
    /// Adds a collection of columns to the existing list, skipping any whose PropertyName already exists.
    /// </summary>
    /// <param name="columnsToAdd">The list of columns to add.</param>
    public void AddColumns(IEnumerable<ExplorerColumn>? columnsToAdd)
    {
        if (!columnsToAdd.HasItems())
        {
            return;
        }

        foreach (var col in columnsToAdd)
        {
            AddColumn(col);
        }
    }

    /// <summary>
    /// Adds a collection of columns by name
    /// </summary>
    public void AddColumnsByName(IEnumerable<string>? columnNamesToAdd)
    {
        if (!columnNamesToAdd.HasItems())
        {
            return;
        }

        var columns = columnNamesToAdd.Select(c => new ExplorerColumn { PropertyName = c });
        AddColumns(columns);
    }

    /// <summary>
    /// Adds a sort to the existing list, unless a sort with the same name already exists.
    /// </summary>
    /// <param name="sortToAdd">The sort to add.</param>
    public void AddSort(Sort? sortToAdd)
    {
        if (sortToAdd == null)
        {
            return;
        }

        // Check for an existing sort with the same field
        if (Sort.Any(s => string.Equals(s.Field, sortToAdd.Field, StringComparison.Ordinal)))
        {
            return;
        }
        Sort.Add(sortToAdd);
    }

    /// <summary>
    /// Adds multiple sorts, skipping any whose field already exists.
    /// </summary>
    /// <param name="sortsToAdd">The list of sorts to add.</param>
    public void AddSorts(IEnumerable<Sort>? sortsToAdd)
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

    private bool _initialized;

    /// <summary>
    /// Idempotent: a second call does nothing, so later changes to Sort or Predicates get no
    /// defaults or hint columns.
    /// </summary>
    public void Init()
    {
        if (_initialized) return;

        // Add default sort if not provided
        if(!Sort.HasItems())
        {
            var sortByType = new Sort { 
                Field = "sdo.Type", 
                Operator = SortOperator.Asc
            };
            Sort = new List<Sort> { sortByType };
        }

        // Adds the columns that the predicates refer to, so that filtered fields appear in the
        // results.
        var columnsToAdd = DataBuilder.HintColumns<Link>(Predicates);
        AddColumnsByName(columnsToAdd);

        _initialized = true;
    }
}
