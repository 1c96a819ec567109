using Dapper;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dalrotix.Common.Utilities;
using static Dalrotix.Common.Extensions.StringExtensions;
using Dalrotix.Common.Extensions.Collections;
using static Dalrotix.Common.Extensions.StringBuilderExtensions;
using Rule = Dalrotix.Core.QueryBuilder.QueryFilter.Rule;

namespace Dalrotix.Core.Reports
{
    /// <summary>
    /// Each instance holds fixed settings and paging values, and each Execute call rebuilds the SQL
    /// from them.
    /// </summary>
    public sealed class LinkQuery : IDatabaseQuery<LinkQueryResults>
    {
        private readonly LinkQuerySettings _settings;
        /// <summary>
        /// Zero and one both select the first page, because an offset is only computed for values
        /// above one.
        /// </summary>
        private readonly int _pageNumber;
        /// <summary>
        /// A value of zero or less leaves out LIMIT, OFFSET and the row renumbering, so every
        /// matching row is returned.
        /// </summary>
        private readonly int _pageSize;
        private readonly bool _hasUrlField;
        private readonly bool _hasParentUrlField;

        public LinkQuery(LinkQuerySettings settings, int pageNumber = 0, int pageSize = 50)
        {
            _settings = settings;
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public LinkQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Init runs before any predicates, rules, columns or sort entries are read.
            _settings.Init();
            return PredicateQuery(connection, transaction);
        }

        /// <summary>
        /// Walks the rule tree depth first and gives the operator "Not Set or False" to boolean and
        /// LinkLocation rules whose value is null, empty or "0". Only child rules are checked, not
        /// the rule passed in at the top.
        /// </summary>
        private static void UpdateBooleanRulesWithNo(Rule filterRule)
        {
            if (filterRule.Rules == null 
                || filterRule.Rules.Count == 0
            )
            {
                return;
            }
            var rules = filterRule.Rules;
            for (var i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // The recursion runs before the check, so nested groups are rewritten first.
                UpdateBooleanRulesWithNo(rule);
                var ruleType = rule.Type.AsSpan();
                if (ruleType.Equals("boolean".AsSpan(), StringComparison.Ordinal)
                    || ruleType.Equals("LinkLocation".AsSpan(), StringComparison.Ordinal)) // Link location is just binary at the moment
                {
                    var value = rule.Value?.ToString();
                    // Only the exact text "0" counts as false here; a value such as "false" keeps
                    // its operator.
                    if (value.IsNullOrEmpty()
                        || value.AsSpan().Equals("0".AsSpan(), StringComparison.Ordinal))
                    {
                        rule.Operator = "Not Set or False";
                    }
                }
        }
        }

        private LinkQueryResults PredicateQuery(IDbConnection connection, IDbTransaction transaction)
        {
            StringBuilder countQuery = null;
            StringBuilder selectQuery = null;
            StringBuilder columnNames = null;
            StringBuilder orderBy = null;

            try
            {
                // Link property types come first, and TryAdd in AddColumnsTypes keeps them when a
                // UrlResource property has the same name.
                var dataTypes = DynamicConverter.PropertyTypeDictionary<Link>();
                AddColumnsTypes(dataTypes, DynamicConverter.PropertyTypeDictionary<UrlResource>());

                bool alterCaseSensitiveLike = false;
                foreach (var predicate in _settings.Predicates)
                {
                    var field = predicate.Field.AsSpan();
                    // Predicates must name these fields exactly, with the "l." prefix. Rules below
                    // are matched by suffix instead.
                    if (field.Equals("l.ReferringUrl".AsSpan(), StringComparison.Ordinal)
                        || field.Equals("l.Href".AsSpan(), StringComparison.Ordinal))
                    {
                        alterCaseSensitiveLike = true;
                        break;
                    }
                }

                // Only loop through rules if we haven't already found a reason to set PRAGMA
                if (!alterCaseSensitiveLike && _settings.Rule != null)
                {
                    // This searches the whole tree twice, once per suffix, and it counts only
                    // rules that have a non-null value.
                    alterCaseSensitiveLike = ContainsFieldRule(_settings.Rule, "Href") || ContainsFieldRule(_settings.Rule, "ReferringUrl");
                }

                var predicateBuilder = new PredicateBuilder();
                var sqlParamResult = PredicateBuilder.Build(_settings.Predicates, dataTypes);

                if (_settings.Rule != null)
                {
                    // The AND goes in before the rule SQL is appended. When there is no predicate
                    // SQL, the rule SQL starts the clause alone.
                    if (sqlParamResult.Sql.Length > 0)
                    {
                        sqlParamResult.Sql += " AND ";
                    }
                    // This must run before BuildRules so the changed operators shape the generated
                    // SQL.
                    UpdateBooleanRulesWithNo(_settings.Rule);
                    sqlParamResult = PredicateBuilder.BuildRules(_settings.Rule, sqlParamResult);
                }

                if (sqlParamResult.Sql.Length > 0)
                {
                    // Link rows hold hashes, so each URL is looked up in UrlResource, and LIMIT 1
                    // takes the first match. Only references followed by a space are replaced. For
                    // example, "l.Href LIKE @p0" becomes a subquery on l.HrefHash followed by
                    // "LIKE @p0".
                    sqlParamResult.Sql = sqlParamResult.Sql
                        .Replace("l.Href ", $"(SELECT Url FROM UrlResource WHERE UrlResource.UrlHash = l.HrefHash LIMIT 1) ")
                        .Replace("l.ReferringUrl ", $"(SELECT Url FROM UrlResource WHERE UrlResource.UrlHash = l.ParentUrlHash LIMIT 1) ");
                }

                countQuery = ObjectPools.StringBuilderPool.Get();
                if (alterCaseSensitiveLike)
                {
                    countQuery.AppendLine("PRAGMA case_sensitive_like = true;");
                }
                if (_settings.Distinct)
                {
                    // Counting distinct hashes matches the GROUP BY on the same column in the
                    // select, so Total agrees with the grouped rows.
                    countQuery.Append("SELECT COUNT(DISTINCT l.HtmlNodeUrlTextHash) ");
                }
                else
                {
                    countQuery.Append("SELECT COUNT(0) ");
                }
                
                // Only appends the FROM clause for Link with alias l; no other table is joined.
                AddJoin(countQuery);

                // WHERE is added only when filter SQL exists.
                if (sqlParamResult.Sql.Length > 0)
                {
                    countQuery.Append("WHERE ");
                    countQuery.Append(sqlParamResult.Sql);
                }
                if (alterCaseSensitiveLike)
                {
                    countQuery.AppendLine("; PRAGMA case_sensitive_like = false;");
                }

                selectQuery = ObjectPools.StringBuilderPool.Get();
                if (alterCaseSensitiveLike)
                {
                    selectQuery.AppendLine("PRAGMA case_sensitive_like = true;");
                }
                selectQuery.AppendLine("SELECT ");

                columnNames = ObjectPools.StringBuilderPool.Get();
                // RowNumber starts as a constant 0 placeholder and is overwritten after conversion
                // when paging is active.
                columnNames.Append(" 0 as RowNumber,");
                foreach (var column in _settings.Columns)
                {
                    // Columns without a dot are qualified with "l.", and dotted names are used as
                    // written. Both are quoted part by part.
                    if (column.PropertyName.AsSpan().IndexOf('.') == -1)
                    {
                        columnNames.Append("l.");
                    }
                    AppendIdentifier(columnNames, column.PropertyName);
                    columnNames.Append(',');
                }
                columnNames.TrimComma();

                selectQuery.Append(columnNames);
                AddJoin(selectQuery);

                if (sqlParamResult.Sql.Length > 0)
                {
                    selectQuery.Append(" WHERE ");
                    selectQuery.Append(sqlParamResult.Sql);
                }

                selectQuery.Append(' ');
                if (_settings.Distinct)
                {
                    // When grouping, SQLite takes the non-grouped columns from one row of each
                    // group.
                    selectQuery.Append(" GROUP BY l.HtmlNodeUrlTextHash ");
                }

                // SORT
                if (_settings.Sort.HasItems())
                {
                    selectQuery.Append(" ORDER BY ");
                    orderBy = ObjectPools.StringBuilderPool.Get();

                    foreach (var by in _settings.Sort)
                    {
                        // Sort fields follow the same qualification rule as the selected columns.
                        if (by.Field.AsSpan().IndexOf('.') > -1)
                        {
                            AppendIdentifier(orderBy, by.Field);
                        }
                        else
                        {
                            orderBy.Append("l.");
                            AppendIdentifier(orderBy, by.Field);
                        }
                        orderBy.Append(by.Operator == SortOperator.Asc ? " ASC," : " DESC,");
                    }
                    orderBy.TrimComma();
                    selectQuery.Append(orderBy);
                }

                // LIMIT
                int offset = 0;
                if (_pageSize > 0)
                {
                    selectQuery.Append(" LIMIT ");
                    selectQuery.Append(_pageSize);

                    if (_pageNumber > 1)
                    {
                        // For example, a page size of 50 and page number 3 give LIMIT 50 OFFSET
                        // 100.
                        offset = ((_pageNumber - 1) * _pageSize);
                    }

                    if (offset > 0)
                    {
                        selectQuery.Append(" OFFSET ");
                        selectQuery.Append(offset);
                    }
                }
                if (alterCaseSensitiveLike)
                {
                    selectQuery.AppendLine("; PRAGMA case_sensitive_like = false;");
                }
                // One parameter object serves both queries, because they share the same WHERE
                // text.
                DynamicParameters dynamicParameters = new DynamicParameters(sqlParamResult.Parameters);
                var count = connection.ExecuteScalar<int>(countQuery.ToString(), dynamicParameters, transaction, null, null);

                var columns = _settings.Columns.Select(c => c.PropertyName).ToList();
                // Headers come only from Link, and the "Parent URL" header is shown as "Linking
                // URL".
                var headers = DataBuilder.HeaderNames(columns, [typeof(Link)], false);
                if (headers.Count > 0)
                {
                    var hrefIndex = headers.IndexOf("Parent URL");
                    if (hrefIndex > -1)
                    {
                        headers[hrefIndex] = "Linking URL";
                    }
                }

                if (count == 0)
                {
                    // A zero count returns null Items without running the select, while the error
                    // path returns an empty list.
                    return new LinkQueryResults
                    {
                        Items = null,
                        Total = count,
                        Columns = columns,
                        Headers = headers
                    };
                }

                var sql = selectQuery.ToString();
                var result = connection.Query(sql, dynamicParameters, transaction).AsList();
                var results = DynamicConverter.ConvertList(result, dataTypes);
                if (_pageSize > 0 && results != null)
                {
                    // Numbering continues across pages; page 3 with size 50 numbers its rows 101
                    // to 150.
                    int rowNumber = offset + 1;
                    foreach (dynamic defaultQueryResult in results)
                    {
                        defaultQueryResult.RowNumber = rowNumber;
                        rowNumber++;
                    }
                }

                return new LinkQueryResults
                {
                    Items = results,
                    Total = count,
                    Columns = columns,
                    Headers = headers
                };
            }
            catch (Exception e)
            {
                // Tidy up slightly misleading error messages from SQLite
                var error = e.Message;
                // Only this exact phrase is replaced. The rest of the message is kept.
                if (error.Contains("Query logic failed error or corrupt", StringComparison.Ordinal))
                {
                    error = error.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");
                }

                // Error results leave Columns and Headers unset.
                return new LinkQueryResults
                {
                    Error = error,
                    Items = [],
                    Total = 0
                };
            }
            finally
            {
                // Each builder is returned only if it was taken from the pool; orderBy exists only
                // when sorting was requested.
                if (countQuery != null)
                {
                    ObjectPools.Return(countQuery);
                }
                if (selectQuery != null)
                {
                    ObjectPools.Return(selectQuery);
                }
                if (columnNames != null)
                {
                    ObjectPools.Return(columnNames);
                }
                if (orderBy != null)
                {
                    ObjectPools.Return(orderBy);
                }
            }
        }

        private static void AddJoin(StringBuilder sql)
        {
            sql.Append(" FROM Link l ");
        }

        /// <summary>
        /// Quotes each dot-separated part as a double-quoted SQL identifier and doubles any
        /// embedded quote. For example, l.Href becomes "l"."Href", and a"b becomes "a""b".
        /// </summary>
        private static void AppendIdentifier(StringBuilder sql, string name)
        {
            var parts = name.Split('.');
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    sql.Append('.');
                }
                sql.Append('"').Append(parts[i].Replace("\"", "\"\"")).Append('"');
            }
        }

        /// <summary>
        /// Returns true if this rule, or any nested rule, has a non-null value and a field ending
        /// with the suffix, checked ordinally. Suffix matching means "Href" also matches any longer
        /// field name that ends in Href.
        /// </summary>
        private static bool ContainsFieldRule(Rule rule, string fieldSuffix)
        {
            if (rule.Field != null 
                && rule.Value != null
                && rule.Field.AsSpan().EndsWith(fieldSuffix.AsSpan(), StringComparison.Ordinal)
            )
            {
                return true;
            }
            if (rule.Rules != null)
            {
                for (int i = 0; i < rule.Rules.Count; i++)
                {
                    if (ContainsFieldRule(rule.Rules[i], fieldSuffix))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    
        /// <summary>
        /// Merges the second dictionary into the first without overwriting existing keys; a null
        /// second dictionary leaves the first unchanged.
        /// </summary>
        private static void AddColumnsTypes(IDictionary<string, Type> columnDataTypes, IDictionary<string, Type> joinColumnDataTypes)
        {
            if (joinColumnDataTypes == null)
            {
                return;
            }
            foreach (var (key, value) in joinColumnDataTypes)
            {
                var name = key;
                var type = value;
                columnDataTypes.TryAdd(name, type);
            }
        }
    }
}
