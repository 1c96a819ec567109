/*
 * Builds and runs a paged, filtered listing of spelling-error rows from the SQLite SpellingError
 * table. Execute initialises the settings, then PredicateQuery turns the predicates and an
 * optional rule tree into one WHERE clause. It builds a count statement and a select statement
 * over that same filter and parameter set, and runs the count first. Column and sort names are
 * screened by IsSafeIdentifier before they are spliced into SQL, and rows are converted with the
 * SpellingError type map. Pooled string builders are returned in a finally block, and exceptions
 * raised while building or running the queries become an error result.
 */
using System.Data;
using System.Text;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.SpellCheck.Queries;

/// <summary>
/// Running a query rewrites operators inside the settings' rule tree in place, so a settings object
/// that is reused keeps the rewritten rules.
/// </summary>
public sealed class SpellingErrorsQuery : IDatabaseQuery<SpellingErrorsQueryResults>
{
    private readonly SpellingErrorsQuerySettings _settings;
    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly bool _hasUrlField;

    /// <summary>
    /// pageNumber counts from 1, and both 0 and 1 give the first page; a pageSize of 0 or less
    /// drops LIMIT and skips row numbering.
    /// </summary>
    public SpellingErrorsQuery(SpellingErrorsQuerySettings settings, int pageNumber = 0, int pageSize = 50)
    {
        _settings = settings;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public SpellingErrorsQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Init runs outside PredicateQuery's try block, so any exception it throws reaches the
        // caller instead of becoming an error result.
        _settings.Init();

        return PredicateQuery(connection, transaction);
    }

    /// <summary>
    /// This updates the Rule object so that if any values in a Boolean or LinkLocation type are no, then this is being replaced with Not Set or False
    /// </summary>
    private static void UpdateBooleanRulesWithNo(QueryFilter.Rule filterRule)
    {
        // A null or empty child list ends the recursion.
        if (filterRule.Rules is not {Count: > 0})
        {
            return;
        }

        var childRules = filterRule.Rules;
        var length = childRules.Count;

        for (var i = 0; i < length; i++)
        {
            var rule = childRules[i];

            // recursive call for all child rules
            UpdateBooleanRulesWithNo(rule);

            // Each child's own children are rewritten before the child itself is checked, so the
            // whole tree is covered depth-first; the rule passed in at the top is never itself
            // checked.
            var ruleType = rule.Type.AsSpan();

            // The match is ordinal and case-sensitive, so a type of "Boolean" is left alone.
            if (ruleType.Equals("boolean".AsSpan(), StringComparison.Ordinal) ||
                ruleType.Equals("LinkLocation".AsSpan(), StringComparison.Ordinal))
            {
                var val = rule.Value?.ToString();
                // "Not Set or False"

                if (val.IsNullOrEmpty() || val.AsSpan().Equals("0".AsSpan(), StringComparison.Ordinal))
                {
                    // Only the operator changes and the value stays as it was; a value of "1", or
                    // a bool false whose text is "False", keeps its operator.
                    rule.Operator = "Not Set or False";
                }
            }
        }
    }

    private SpellingErrorsQueryResults PredicateQuery(IDbConnection connection, IDbTransaction transaction)
    {
        StringBuilder sqlCount = null;
        StringBuilder sql = null;
        StringBuilder columnsSql = null;
        StringBuilder sortFields = null;

        try
        {
            // The SpellingError property-type map is used twice: for typing predicate parameters
            // and for converting the result rows at the end.
            var joinColumnTypes = DynamicConverter.PropertyTypeDictionary<SpellingError>();
            var pb = PredicateBuilder.Build(_settings.Predicates, joinColumnTypes);

            if (_settings.Rule != null)
            {
                // The joining AND goes on before BuildRules appends the rule SQL to the same
                // builder; with no predicates, the rule SQL stands alone.
                if (pb.Sql.Length > 0)
                {
                    pb.Sql += " AND ";
                }

                UpdateBooleanRulesWithNo(_settings.Rule);
                pb = PredicateBuilder.BuildRules(_settings.Rule, pb);
            }

            sqlCount = ObjectPools.StringBuilderPool.Get();
            // Case-sensitive LIKE is switched on for this batch only and off again at its end, so
            // LIKE filters match case exactly.
            sqlCount.AppendLine("PRAGMA case_sensitive_like = true;");

            if (_settings.Distinct)
            {
                // With Distinct, rows that share a HtmlNodeUrlTextHash count once, which matches
                // the GROUP BY in the data query.
                sqlCount.Append("SELECT COUNT(DISTINCT s.HtmlNodeUrlTextHash) ");
            }
            else
            {
                sqlCount.Append("SELECT COUNT(0) ");
            }

            AddJoin(sqlCount);

            // WHERE is added only when the builder produced filter SQL.
            if (!string.IsNullOrWhiteSpace(pb.Sql))
            {
                sqlCount.Append("WHERE ");
                sqlCount.Append(pb.Sql);
            }

            sqlCount.AppendLine("; PRAGMA case_sensitive_like = false;");

            sql = ObjectPools.StringBuilderPool.Get();
            sql.AppendLine("PRAGMA case_sensitive_like = true;");
            sql.AppendLine("SELECT ");
            columnsSql = ObjectPools.StringBuilderPool.Get();
            // This placeholder column is overwritten with real row numbers after the query when
            // paging is on.
            columnsSql.Append(" 0 as RowNumber,");

            var columnCount = _settings.Columns.Count;

            for (var i = 0; i < columnCount; i++)
            {
                var c = _settings.Columns[i];

                // Names that fail the check are left out of the SELECT, but they still appear in
                // the Columns and Headers returned below.
                if (!IsSafeIdentifier(c.PropertyName))
                {
                    continue;
                }

                // Unqualified names get the s alias from AddJoin; dotted names are used as
                // written.
                if ((c.PropertyName.AsSpan().IndexOf('.') == -1))
                {
                    columnsSql.Append("s.");
                }

                columnsSql.Append(c.PropertyName);
                columnsSql.Append(',');
            }

            columnsSql.TrimComma();

            sql.Append(columnsSql);
            AddJoin(sql);

            if (!string.IsNullOrWhiteSpace(pb.Sql))
            {
                sql.Append(" WHERE ");
                sql.Append(pb.Sql);
            }

            sql.Append(' ');

            if (_settings.Distinct)
            {
                sql.Append(" GROUP BY s.HtmlNodeUrlTextHash ");
            }

            if (_settings.Sort.HasItems())
            {
                sql.Append(" ORDER BY ");
                sortFields = ObjectPools.StringBuilderPool.Get();

                var sortCount = _settings.Sort.Count;

                for (var i = 0; i < sortCount; i++)
                {
                    var sort = _settings.Sort[i];

                    if (!IsSafeIdentifier(sort.Field))
                    {
                        continue;
                    }

                    if (sort.Field.AsSpan().IndexOf('.') > -1)
                    {
                        sortFields.Append(sort.Field);
                    }
                    else
                    {
                        sortFields.Append("s.").Append(sort.Field);
                    }

                    sortFields.Append(" COLLATE NOCASE ");

                    // Any operator other than Asc sorts descending.
                    sortFields.Append(sort.Operator == SortOperator.Asc ? " ASC," : " DESC,");
                }

                sortFields.TrimComma();
                sql.Append(sortFields);
            }

            var offset = 0;

            if (_pageSize > 0)
            {
                sql.Append(" LIMIT ");
                sql.Append(_pageSize);

                if (_pageNumber > 1)
                {
                    // Example: page 3 with size 50 gives offset (3 - 1) * 50 = 100, so the SQL
                    // ends with LIMIT 50 OFFSET 100.
                    offset = (_pageNumber - 1) * _pageSize;
                }

                if (offset > 0)
                {
                    sql.Append(" OFFSET ");
                    sql.Append(offset);
                }
            }

            sql.AppendLine("; PRAGMA case_sensitive_like = false;");

            // One parameter set serves both statements because both carry the same WHERE text.
            var dynamicParameters = new DynamicParameters(pb.Parameters);
            var countCommand = sqlCount.ToString();
            var count = connection.ExecuteScalar<int>(countCommand, dynamicParameters, transaction);

            var columns = _settings.Columns.Select(c => c.PropertyName).ToList();
            var headers = DataBuilder.HeaderNames(columns, new[] {typeof(SpellingError)});

            // With no matches the data query is skipped and Items is null, unlike the empty list
            // returned on error.
            if (count == 0)
            {
                return new SpellingErrorsQueryResults
                {
                    Items = null,
                    Total = count,
                    Columns = columns,
                    Headers = headers
                };
            }

            var command = sql.ToString();

            var items = DynamicConverter.ConvertList(
                connection.Query(command, dynamicParameters, transaction, true).AsList(),
                joinColumnTypes);

            // With no paging, every row keeps the 0 from the RowNumber placeholder.
            if (_pageSize > 0 && items != null)
            {
                // Numbers run on across pages: page 3 of size 50 numbers its rows 101 to 150.
                var rowNumber = offset + 1;

                var itemsCount = items.Count;

                for (var i = 0; i < itemsCount; i++)
                {
                    dynamic item = items[i];
                    item.RowNumber = rowNumber;
                    rowNumber++;
                }
            }

            return new SpellingErrorsQueryResults
            {
                Items = items,
                Total = count,
                Columns = columns,
                Headers = headers
            };
        }
        catch (Exception e)
        {
            var message = e.Message;

            // Query logic failed error or corrupt database
            if (message.AsSpan().Contains("Query logic failed error or corrupt".AsSpan(), StringComparison.Ordinal))
            {
                // SQL logic error or missing database
                message = message.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");
            }

            // The error result carries an empty list and sets no Columns or Headers.
            return new SpellingErrorsQueryResults
            {
                Error = message,
                Items = [],
                Total = 0
            };
        }
        finally
        {
            // Each builder is checked separately because an exception can occur before later
            // builders are taken from the pool.
            if (sqlCount != null)
            {
                ObjectPools.Return(sqlCount);
            }

            if (sql != null)
            {
                ObjectPools.Return(sql);
            }

            if (columnsSql != null)
            {
                ObjectPools.Return(columnsSql);
            }

            if (sortFields != null)
            {
                ObjectPools.Return(sortFields);
            }
        }
    }

    /// <summary>
    /// char.IsLetterOrDigit accepts Unicode letters and digits as well as ASCII, and the dot is
    /// allowed so that alias-qualified names pass.
    /// </summary>
    private static bool IsSafeIdentifier(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (var ch in name)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '.')
            {
                return false;
            }
        }

        return true;
    }

    private static void AddJoin(StringBuilder sql)
    {
        // Both statements use this FROM clause, so the s alias used by columns, sorting and
        // grouping comes from here.
        sql.Append(" FROM SpellingError s ");
    }

    /// <summary>
    /// Copies type entries from the join map into the target map; TryAdd keeps the target's entry
    /// when a key already exists, and a null join map leaves the target unchanged.
    /// </summary>
    private static void AddColumnsTypes(IDictionary<string, Type> columnDataTypes,
        IDictionary<string, Type> joinColumnDataTypes)
    {
        if (joinColumnDataTypes is null)
        {
            return;
        }

        foreach (var (key, value) in joinColumnDataTypes)
        {
            columnDataTypes.TryAdd(key, value);
        }
    }
}
