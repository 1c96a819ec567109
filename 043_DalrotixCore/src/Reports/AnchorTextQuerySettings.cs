/*
 * Holds the filter, column and sort state for an anchor text query and normalises whatever callers
 * add to it. The add methods drop null input and keep one entry per key. A predicate whose field
 * already exists overwrites that entry's operator and value. A column or sort whose property name
 * or field is already present is ignored. Init then adds a default ascending sort on link count
 * when no sort was given, and appends columns hinted by the predicates, only on its first call per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports
{
    public sealed class AnchorTextQuerySettings
    {
        /// <summary>
        /// Set at the end of Init so the default sort and hinted columns are added only once, even
        /// if Init is called repeatedly.
        /// </summary>
        private bool _initialized;

        public Rule? Rule { get; set; }

        /// <summary>
        /// These lists have public setters, so assigning them directly bypasses the duplicate
        /// checks in the add methods.
        /// </summary>
        public List<Predicate> Predicates { get; set; }
        public List<ExplorerColumn> Columns { get; set; }
        public List<Sort> Sort { get; set; }

        public bool Distinct { get; set; }

        /// <summary>
        /// Starts with no predicates, no sorts and Distinct on, plus thirteen fixed columns whose
        /// property names all carry the a alias.
        /// </summary>
        public AnchorTextQuerySettings(WebsiteAuditCrawl websiteAuditCrawl)
        {
            Distinct = true;
            Predicates = [];
            Columns =
            [
                new ExplorerColumn { DisplayName = "Text", PropertyName = "a.Text" },
                new ExplorerColumn { DisplayName = "Words", PropertyName = "a.Words" },
                new ExplorerColumn { DisplayName = "Non-descriptive", PropertyName = "a.NonDescriptiveText" },
                new ExplorerColumn { DisplayName = "Links", PropertyName = "a.Links" },
                new ExplorerColumn { DisplayName = "Unique Links", PropertyName = "a.UniqueLinks" },
                new ExplorerColumn { DisplayName = "Linking URLs", PropertyName = "a.LinkingUrls" },
                new ExplorerColumn { DisplayName = "Target URLs", PropertyName = "a.TargetUrls" },
                new ExplorerColumn { DisplayName = "Navigation", PropertyName = "a.NavigationLinks" },
                new ExplorerColumn { DisplayName = "Content", PropertyName = "a.ContentLinks" },
                new ExplorerColumn { DisplayName = "Image", PropertyName = "a.ImageLinks" },
                new ExplorerColumn { DisplayName = "Nofollow", PropertyName = "a.NofollowLinks" },
                new ExplorerColumn { DisplayName = "Sponsored", PropertyName = "a.SponsoredLinks" },
                new ExplorerColumn { DisplayName = "UGC", PropertyName = "a.UgcLinks" }
            ];
            Sort = [];
        }

        /// <summary>
        /// A null rule leaves any existing rule in place; a non-null rule replaces the current one
        /// rather than combining with it.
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
        /// Fields are matched ordinally, so names differing only in case stay separate. A match is
        /// updated in place and keeps its position; e.g. adding Text contains foo after Text equals
        /// bar leaves a single predicate, Text contains foo.
        /// </summary>
        public void AddPredicate(Predicate predicateToAdd)
        {
            if (predicateToAdd == null)
            {
                return;
            }

            foreach (var predicate in Predicates)
            {
                if (string.Equals(predicate.Field, predicateToAdd.Field, StringComparison.Ordinal))
                {
                    predicate.PredicateOperator = predicateToAdd.PredicateOperator;
                    predicate.Value = predicateToAdd.Value;
                    return;
                }
            }

            Predicates.Add(predicateToAdd);
        }

        public void AddPredicates(IEnumerable<Predicate> predicatesToAdd)
        {
            // HasItems covers both null and empty input; later duplicates within one batch
            // overwrite earlier ones through AddPredicate.
            if (!predicatesToAdd.HasItems())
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
            // Property name is the duplicate key, so a column without one is dropped.
            if (columnToAdd == null || columnToAdd.PropertyName.IsNullOrEmpty())
            {
                return;
            }

            // The first column with a given property name wins; a later one with a different
            // display name is ignored.
            if (Columns.Any(c => string.Equals(c.PropertyName, columnToAdd.PropertyName, StringComparison.Ordinal)))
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

            // Columns built here carry only a property name and no display name.
            var columns = columnNamesToAdd.Select(c => new ExplorerColumn { PropertyName = c });
            AddColumns(columns);
        }

        public void AddSort(Sort sortToAdd)
        {
            if (sortToAdd == null)
            {
                return;
            }

            // Only the first sort on a field is kept, so adding another sort for that field cannot
            // change its direction.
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

            // The default applies only when no sort was added; any caller-supplied sorts stand as
            // given.
            if (!Sort.HasItems())
            {
                var sort = new Sort { Field = "a.Links", Operator = SortOperator.Asc };
                Sort = [sort];
            }

            // Hint columns are derived from the predicates against the Link type; names already in
            // Columns are skipped by AddColumn.
            var headerColumns = DataBuilder.HintColumns<Core.WebsiteAuditor.Links.Link>(Predicates);
            AddColumnsByName(headerColumns);

            _initialized = true;
        }
    }
}
