/*
 * Collects the parts of a URL query (an optional rule tree, field predicates, explorer columns and
 * sort orders) into mutable lists for a query builder to read. The constructor seeds three columns
 * (u.Id, u.UrlHash and u.Url, where only the last has a display name) and empty predicate and sort
 * lists. The Add methods merge input keyed on the ordinal field or property name. A repeated
 * predicate overwrites the stored one's operator and value, while a repeated column or sort is
 * dropped. Init should run after all additions, because it fills a default sort and appends hinted
 * columns once; later calls return at once.
 */
using Dalrotix.Core.QueryBuilder;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.WebsiteAuditor.Reporting;
using static Dalrotix.Common.Extensions.StringExtensions;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports
{
    public sealed class JavaScriptSnippetQuerySettings
    {
        /// <summary>
        /// Holds at most one rule tree. AddRule replaces it, but passing null leaves the current
        /// rule, so clearing it needs this setter.
        /// </summary>
        public Rule Rule { get; set; }

        public List<Predicate> Predicates { get; set; }

        public List<ExplorerColumn> Columns { get; set; }

        public List<Sort> Sort { get; set; }

        public JavaScriptSnippetQuerySettings(WebsiteAuditCrawl websiteAuditCrawl)
        {
            Predicates = [];
            // Because these three are seeded, AddColumn later ignores any request for u.Id,
            // u.UrlHash or u.Url, even one carrying a different display name.
            Columns =
            [
                new ExplorerColumn()
                {
                    PropertyName = "u.Id",
                },
                new ExplorerColumn()
                {
                    PropertyName = "u.UrlHash",
                },
                new ExplorerColumn()
                {
                    DisplayName = "Url",
                    PropertyName = "u.Url",
                }
            ];
            Sort = [];
        }

        public void AddRule(Rule rule)
        {
            if (rule == null)
            {
                return;
            }
            Rule = rule;
        }

        /// <summary>
        /// Predicates are keyed on Field with an ordinal, case-sensitive match, so "u.Url" and
        /// "u.url" are kept as two separate predicates.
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
                    // The stored predicate is updated in place, so list order is kept and
                    // predicateToAdd itself is not stored. For example, adding u.Url with value
                    // "a" and then with "b" leaves one predicate whose value is "b".
                    predicate.PredicateOperator = predicateToAdd.PredicateOperator;
                    predicate.Value = predicateToAdd.Value;
                    return;
                }
            }
            Predicates.Add(predicateToAdd);
        }

        /// <summary>
        /// Each item goes through AddPredicate, so duplicates inside the input collapse and the
        /// last one wins.
        /// </summary>
        public void AddPredicates(IEnumerable<Predicate> predicatesToAdd)
        {
            if (!predicatesToAdd.HasItems())
            {
                return;
            }
            foreach (var predicate in predicatesToAdd)
            {
                AddPredicate(predicate);
            }
        }

        /// <summary>
        /// Columns with a null or empty PropertyName are skipped, and for a repeated property name
        /// the column added first wins.
        /// </summary>
        public void AddColumn(ExplorerColumn columnToAdd)
        {
            if (columnToAdd == null
                || columnToAdd.PropertyName.IsNullOrEmpty())
            {
                return;
            }
            foreach (var column in Columns)
            {
                if (string.Equals(column.PropertyName, columnToAdd.PropertyName, StringComparison.Ordinal))
                {
                    return;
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
            // Each name becomes a column with no display name. These go through AddColumn, so
            // empty and already present names are dropped.
            var columns = columnNamesToAdd.Select(c => new ExplorerColumn
            {
                PropertyName = c
            });
            AddColumns(columns);
        }

        /// <summary>
        /// For sorts the first entry per field wins, unlike predicates, where the last one wins.
        /// </summary>
        public void AddSort(Sort sortToAdd)
        {
            if (sortToAdd == null)
            {
                return;
            }
            foreach (var sort in Sort)
            {
                if (string.Equals(sort.Field, sortToAdd.Field, StringComparison.Ordinal))
                {
                    return;
                }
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

        /// <summary>
        /// Makes Init run once. Columns or sorts added after it are not re-hinted or defaulted.
        /// </summary>
        private bool _initialized;

        public void Init()
        {
            if (_initialized)
            {
                return;
            }

            // Default sort
            if (!Sort.HasItems())
            {
                // With no sort given, rows are ordered by URL ascending.
                var sort = new Sort
                {
                    Field = "u.Url",
                    Operator = SortOperator.Asc,
                };
                Sort = [sort];
            }

            // Column names that DataBuilder.HintColumns derives from the predicates for
            // UrlResource are appended through the deduplicating path, so names already present
            // are not added twice.
            var columnsToAdd = DataBuilder.HintColumns<UrlResource>(Predicates);
            AddColumnsByName(columnsToAdd);

            _initialized = true;
        }
    }
}
