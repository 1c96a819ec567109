/*
 * Collects the filter rule, predicates, columns and sorts that drive a spelling-error explorer
 * query. The constructor seeds six display columns, and the Add methods merge further input.
 * Predicates are upserted by field, while columns and sorts keep the first entry per key. Init
 * runs once to fill in a default sort and the columns hinted by the predicates, so it should
 * follow all the Add calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.SpellCheck
{
    public sealed class SpellingErrorsQuerySettings
    {
        /// <summary>
        /// Set by Init so that later Init calls do nothing; the Add methods keep working
        /// regardless.
        /// </summary>
        private bool _initialized;

        public SpellingErrorsQuerySettings(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // Constructor defaults: the query is distinct and the columns use "s."-prefixed
            // property names.
            Distinct = true;
            Predicates = new List<Predicate>();
            Columns = new List<ExplorerColumn>()
            {
                new  ExplorerColumn()
                {
                    DisplayName = "Word",
                    PropertyName = "s.Word"
                },
                new  ExplorerColumn()
                {
                    DisplayName = "Total",
                    PropertyName = "s.Count"
                },
                new  ExplorerColumn()
                {
                    DisplayName = "URLs",
                    PropertyName = "s.Urls"
                },
                new  ExplorerColumn()
                {
                    DisplayName = "Language Code",
                    PropertyName = "s.LanguageCode"
                },
                new  ExplorerColumn()
                {
                    DisplayName = "Example URL",
                    PropertyName = "s.ExampleUrl"
                },
                new  ExplorerColumn()
                {
                    DisplayName = "Suggestions",
                    PropertyName = "s.Suggestions"
                },
            };
            Sort = new List<Sort>();
        }

        public Rule Rule { get; set; }
        public List<Predicate> Predicates { get; set; }
        public List<ExplorerColumn> Columns { get; set; }
        public List<Sort> Sort { get; set; }
        public bool Distinct { get; set; }

        public void AddRule(Rule rule)
        {
            // A null rule leaves the current rule in place instead of clearing it.
            if (rule == null)
            {
                return;
            }

            Rule = rule;
        }

        public void AddPredicate(Predicate predicateToAdd)
        {
            if (predicateToAdd == null)
            {
                return;
            }

            // Fields match by ordinal comparison, so "Word" and "word" are separate predicates.
            var existingPredicate =
                Predicates.FirstOrDefault(p => string.Equals(p.Field, predicateToAdd.Field, System.StringComparison.Ordinal));
            if (existingPredicate != null)
            {
                // A later predicate on the same field wins. It overwrites the stored object in
                // place, so that existing instance changes rather than being replaced.
                existingPredicate.PredicateOperator = predicateToAdd.PredicateOperator;
                existingPredicate.Value = predicateToAdd.Value;
            }
            else
            {
                Predicates.Add(predicateToAdd);
            }
        }

        public void AddPredicates(IEnumerable<Predicate> predicatesToAdd)
        {
            // Input for which HasItems is false is ignored, with no change.
            if (!predicatesToAdd.HasItems())
            {
                return;
            }

            foreach (var predicate in predicatesToAdd)
            {
                AddPredicate(predicate);
            }
        }

        public void ResetColumns()
        {
            // Replaces all constructor columns with just "rowId" and "Referring URL", which have
            // property names but no display names.
            Columns = new List<ExplorerColumn>();
            AddColumnsByName(new List<string>()
            {
                "rowId",
                "Referring URL"
            });
        }

        public void AddColumn(ExplorerColumn columnToAdd)
        {
            if (columnToAdd == null || columnToAdd.PropertyName.IsNullOrEmpty())
            {
                return;
            }

            // Deduplicates by ordinal PropertyName, so the first column added keeps its place and
            // display name and any later duplicate is dropped.
            var existingColumn = Columns.Any(c => string.Equals(c.PropertyName, columnToAdd.PropertyName, System.StringComparison.Ordinal));
            if (existingColumn)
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

            // Each name becomes a column that has only PropertyName set, then goes through the
            // same null, empty and duplicate checks as AddColumn.
            IEnumerable<ExplorerColumn> NameToColumn() => columnNamesToAdd.Select(c => new ExplorerColumn()
            {
                PropertyName = c
            });

            AddColumns(NameToColumn());
        }

        public void AddSort(Sort sortToAdd)
        {
            if (sortToAdd == null)
            {
                return;
            }

            // Unlike predicates, an earlier sort on a field is kept and a later one for the same
            // field is ignored.
            var existingSort = Sort.Any(s => string.Equals(s.Field, sortToAdd.Field, System.StringComparison.Ordinal));
            if (existingSort)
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
            // Calling Init twice does not append hinted columns again or reset the sort.
            if (_initialized)
            {
                return;
            }

            // Default sorting
            if (!Sort.HasItems())
            {
                // The default sort, Count descending, applies only when no sort was supplied, so
                // it never mixes with caller sorts.
                var sort = new Sort() { Field = nameof(SpellingError.Count), Operator = SortOperator.Desc };
                Sort = new List<Sort>() { sort };
            }

            // Add preferred column order set based on predicates
            var predicateColumns = DataBuilder.HintColumns<SpellingError>(Predicates);
            AddColumnsByName(predicateColumns);

            _initialized = true;
        }
    }
}
