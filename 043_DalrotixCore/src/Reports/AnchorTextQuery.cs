/*
 * Builds and runs a paged query over the AnchorText table, returning a total count, one page of
 * rows and column headers. Execute initialises the settings, then PredicateQuery turns the
 * settings' predicates and optional rule tree into a WHERE clause. It builds a count statement and
 * a row statement that share the same FROM, WHERE and parameters, runs the count first, and
 * fetches rows only when the count is non-zero. Column and sort names must match an identifier
 * pattern before they are written into SQL. Pooled StringBuilders are returned in a finally block,
 * and exceptions come back as Error text on the result.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using ZLinq;
using Dalrotix.Core;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.QueryBuilder;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Rule = Dalrotix.Core.QueryBuilder.QueryFilter.Rule;

namespace Dalrotix.Core.Reports;

public sealed class AnchorTextQuery : IDatabaseQuery<AnchorTextQueryResults>
{
    /// <summary>
    /// Accepts a bare name or a single qualified name, e.g. "Text" or "a.Text"; anything containing
    /// spaces, quotes or semicolons fails, and that column or sort entry is dropped.
    /// </summary>
    private static readonly Regex SafeIdentifier =
        new Regex(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$", RegexOptions.Compiled);

    private readonly AnchorTextQuerySettings _settings;
    /// <summary>
    /// Page numbers 0 and 1 both give the first page; a page size of 0 or less turns off LIMIT,
    /// OFFSET and row numbering.
    /// </summary>
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public AnchorTextQuery(AnchorTextQuerySettings settings, int pageNumber = 0, int pageSize = 50)
    {
        _settings = settings;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public AnchorTextQueryResults Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // Init runs on every Execute, before PredicateQuery reads the settings.
        _settings.Init();

        return PredicateQuery(connection);
    }

    private static bool IsSafeIdentifier(string? name)
        => name != null && SafeIdentifier.IsMatch(name);

    /// <summary>
    /// Walks the rule tree depth-first, visiting a node's children before testing that node's type;
    /// the rule passed in is only recursed through, never tested itself. A "boolean" rule whose
    /// value is null, "" or "0" gets the "Not Set or False" operator, while a bool false
    /// stringifies to "False" and is left unchanged.
    /// </summary>
    private static void UpdateBooleanRulesWithNo(Rule filterRule)
    {
        if (filterRule.Rules == null || filterRule.Rules.Count == 0)
        {
            return;
        }

        for (int i = 0; i < filterRule.Rules.Count; i++)
        {
            var rule = filterRule.Rules[i];

            UpdateBooleanRulesWithNo(rule);

            if (rule.Type.Equals("boolean"))
            {
                var valueString = rule.Value?.ToString();
                if (valueString.IsNullOrEmpty() || valueString.Equals("0"))
                {
                    rule.Operator = "Not Set or False";
                }
            }
        }
    }

    private AnchorTextQueryResults PredicateQuery(IDbConnection connection)
    {
        StringBuilder? strFinalCount = null;
        StringBuilder? strFinalSql = null;
        StringBuilder? strSelect = null;
        StringBuilder? strSelectSort = null;

        try
        {
            // Link property types go in first, and TryAdd in AddColumnsTypes keeps them when
            // UrlResource has a property of the same name.
            var columnDataTypes = DynamicConverter.PropertyTypeDictionary<Link>();
            AddColumnsTypes(columnDataTypes, DynamicConverter.PropertyTypeDictionary<UrlResource>());

            var predicateBuilder = new PredicateBuilder();
            var predicateResult = PredicateBuilder.Build(_settings.Predicates, columnDataTypes);

            if (_settings.Rule != null)
            {
                // The joining AND is written only when predicate SQL already exists, so a filter
                // made only of rules does not start with AND.
                if (predicateResult.Sql.Length > 0)
                {
                    predicateResult.Sql += " AND ";
                }

                // important, for "boolean" rules with an empty or 0 value, set the operator to "Not Set or False"
                UpdateBooleanRulesWithNo(_settings.Rule);

                predicateResult = PredicateBuilder.BuildRules(_settings.Rule, predicateResult);
            }

            // Check if there is 'a.Text' field in Filter (Sort By)
            bool caseSensitive = false;
            for (int i = 0; i < _settings.Predicates.Count; i++)
            {
                if (_settings.Predicates[i].Field.Equals("a.Text"))
                {
                    caseSensitive = true;
                    break;
                }
            }

            strFinalCount = ObjectPools.StringBuilderPool.Get();

            if (caseSensitive)
            {
                strFinalCount.AppendLine("PRAGMA case_sensitive_like = true;");
            }

            // In distinct mode the count is of distinct texts, matching the GROUP BY a.Text in the
            // row statement, so Total counts groups rather than individual links.
            if (_settings.Distinct)
            {
                strFinalCount.Append("SELECT COUNT(DISTINCT a.Text) ");
            }
            else
            {
                strFinalCount.Append("SELECT COUNT(0) ");
            }

            AddJoin(strFinalCount);

            // The WHERE clause is added only when predicate SQL exists.
            if (predicateResult.Sql.Length > 0)
            {
                strFinalCount.Append("WHERE ");
                strFinalCount.Append(predicateResult.Sql);
            }

            if (caseSensitive)
            {
                strFinalCount.AppendLine("; PRAGMA case_sensitive_like = false;");
            }

            strFinalSql = ObjectPools.StringBuilderPool.Get();

            if (caseSensitive)
            {
                strFinalSql.AppendLine("PRAGMA case_sensitive_like = true;");
            }

            strFinalSql.AppendLine("SELECT ");

            strSelect = ObjectPools.StringBuilderPool.Get();
            // RowNumber is a placeholder column, so the select list is never empty even if every
            // configured column is rejected; real numbers are filled in after the fetch.
            strSelect.Append(" 0 as RowNumber,");

            var settingsColumns = _settings.Columns;
            {
                var settingsColumnsCount = settingsColumns.Count;
                for (var i = 0; i < settingsColumnsCount; i++)
                {
                    var column = settingsColumns[i];

                    if (!IsSafeIdentifier(column.PropertyName))
                    {
                        continue;
                    }

                    // Unqualified names get the a. alias, e.g. "Url" becomes a.Url, while a
                    // qualified "a.Text" is kept as written.
                    if (column.PropertyName.IndexOf('.') == -1)
                    {
                        strSelect.Append("a.");
                    }

                    strSelect.Append(column.PropertyName);
                    strSelect.Append(',');
                }
            }

            strSelect.TrimComma();

            strFinalSql.Append(strSelect);

            AddJoin(strFinalSql);

            if (predicateResult.Sql.Length > 0)
            {
                strFinalSql.Append(" WHERE ");
                strFinalSql.Append(predicateResult.Sql);
            }

            strFinalSql.Append(' ');

            if (_settings.Distinct)
            {
                strFinalSql.Append(" GROUP BY a.Text ");
            }

            if (_settings.Sort.HasItems())
            {
                strFinalSql.Append(" ORDER BY ");
                strSelectSort = ObjectPools.StringBuilderPool.Get();

                // ReSharper disable once ForCanBeConvertedToForeach
                var settingsSort = _settings.Sort;
                for (var i = 0; i < settingsSort.Count; i++)
                {
                    var sort = settingsSort[i];

                    if (!IsSafeIdentifier(sort.Field))
                    {
                        continue;
                    }

                    if (sort.Field.IndexOf('.') > -1)
                    {
                        strSelectSort.Append(sort.Field);
                    }
                    else
                    {
                        strSelectSort.Append("a.").Append(sort.Field);
                    }

                    // Any operator other than Asc sorts descending.
                    strSelectSort.Append(sort.Operator == SortOperator.Asc ? " ASC," : " DESC,");
                }

                strSelectSort.TrimComma();

                strFinalSql.Append(strSelectSort);
            }

            // Example: page 3 with size 50 gives skipRecords 100, so the SQL ends in LIMIT 50
            // OFFSET 100; page 0 or 1 leaves it at 0 and no OFFSET is written.
            var skipRecords = 0;

            if (_pageSize > 0)
            {
                strFinalSql.Append(" LIMIT ");
                strFinalSql.Append(_pageSize);

                if (_pageNumber > 1)
                {
                    skipRecords = (_pageNumber - 1) * _pageSize;
                }

                if (skipRecords > 0)
                {
                    strFinalSql.Append(" OFFSET ");
                    strFinalSql.Append(skipRecords);
                }
            }

            if (caseSensitive)
            {
                strFinalSql.AppendLine("; PRAGMA case_sensitive_like = false;");
            }

            // One parameter set built from the predicate values serves both the count and the row
            // statement.
            var parameters = new DynamicParameters(predicateResult.Parameters);
            var countSql = strFinalCount.ToString();
            var totalResults = connection.ExecuteScalar<int>(countSql, parameters);

            // Columns and headers come from every configured property name, including names the
            // identifier check left out of the SELECT.
            var sortColumns = settingsColumns.AsValueEnumerable().Select(c => c.PropertyName).ToList();
            var sortHeaders = DataBuilder.HeaderNames(sortColumns, [typeof(AnchorText)], false);

            // A zero count returns null Items and skips the row query entirely.
            if (totalResults == 0)
            {
                return new AnchorTextQueryResults
                {
                    Items = null,
                    Total = totalResults,
                    Columns = sortColumns,
                    Headers = sortHeaders
                };
            }

            var sql = strFinalSql.ToString();
            // Rows are converted with the merged Link and UrlResource type map.
            var results = DynamicConverter.ConvertList(connection.Query(sql, parameters).AsList(), columnDataTypes);

            // Row Number
            if (_pageSize > 0 && results != null)
            {
                // Numbering continues across pages: with skipRecords 100 the rows get 101, 102 and
                // so on.
                var rowNumber = skipRecords + 1;
                for (var i = 0; i < results.Count; i++)
                {
                    ((dynamic)results[i]).RowNumber = rowNumber;
                    rowNumber++;
                }
            }

            return new AnchorTextQueryResults
            {
                Items = results,
                Total = totalResults,
                Columns = sortColumns,
                Headers = sortHeaders
            };
        }
        catch (Exception e)
        {
            var exceptionMessage = e.Message;

            // Only this message text is rewritten to "SQL logic error or missing database"; other
            // messages pass through. The error result carries an empty list and leaves Columns and
            // Headers unset.
            if (exceptionMessage.Contains("Query logic failed error or corrupt"))
            {
                exceptionMessage = exceptionMessage.Replace(
                    "Query logic failed error or corrupt",
                    "SQL logic error or missing database"
                );
            }

            return new AnchorTextQueryResults { Error = exceptionMessage, Items = new List<object>(), Total = 0 };
        }
        finally
        {
            // A builder is non-null only if it was taken from the pool before any exception, so
            // only those are returned.
            if (strFinalCount != null)
            {
                ObjectPools.Return(strFinalCount);
            }

            if (strFinalSql != null)
            {
                ObjectPools.Return(strFinalSql);
            }

            if (strSelect != null)
            {
                ObjectPools.Return(strSelect);
            }

            if (strSelectSort != null)
            {
                ObjectPools.Return(strSelectSort);
            }
        }
    }

    /// <summary>
    /// Both statements use this single FROM with no join; the UrlResource types are only merged
    /// into the column type map.
    /// </summary>
    private static void AddJoin(StringBuilder sql)
    {
        sql.Append(" FROM AnchorText a ");
    }

    /// <summary>
    /// A null second dictionary is a no-op, and on duplicate keys the type already present wins.
    /// </summary>
    private static void AddColumnsTypes(IDictionary<string, Type> columnDataTypes,
        IDictionary<string, Type>? joinColumnDataTypes)
    {
        if (joinColumnDataTypes == null)
        {
            return;
        }

        foreach (var (key, value) in joinColumnDataTypes)
        {
            columnDataTypes.TryAdd(key, value);
        }
    }
}
