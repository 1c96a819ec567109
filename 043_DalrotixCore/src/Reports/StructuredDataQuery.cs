/*
 * Builds and runs two SQLite statements over crawled pages and their structured data: one counts
 * the matches and one returns a page of rows, built from the filter predicates, rule tree,
 * columns, sort and paging held in the settings. PredicateQuery turns the predicates into a WHERE
 * clause through PredicateBuilder. It either joins the object or property table to UrlResource or,
 * in NotIn mode, excludes pages whose structured data matches a subquery. Both statements share
 * one merged parameter set, the count runs first, and the list query is only sent when the count
 * is above zero. Pooled StringBuilders taken during the build are returned in a finally block, and
 * failures come back as an Error message rather than an exception.
 */
using System.Data;
using System.Text;
using Dapper;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Utilities;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Rule = Dalrotix.Core.QueryBuilder.QueryFilter.Rule;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports;

/// <summary>
/// Executing the query rewrites parts of the settings object it was given (boolean rule operators
/// and the column list), so any later user of the same settings sees those changes.
/// </summary>
public sealed class StructuredDataQuery : IDatabaseQuery<StructuredDataQueryResults>
{
    private readonly StructuredDataQuerySettings _settings;
    /// <summary>
    /// Page numbers are effectively one-based: 0 and 1 both return the first page, and only values
    /// above 1 produce an OFFSET.
    /// </summary>
    private readonly int _pageNumber;
    /// <summary>
    /// A value of zero or less turns paging off, so no LIMIT is added and every matching row is
    /// returned with RowNumber left at 0.
    /// </summary>
    private readonly int _pageSize;

    public StructuredDataQuery(
        StructuredDataQuerySettings settings, int pageNumber = 0, int pageSize = 50)
    {
        _settings = settings;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public StructuredDataQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Init is called on every execution before the predicates, rule, columns and sort are read
        // below.
        _settings.Init();
        return PredicateQuery(connection);
    }

    /// <summary>
    /// Walks the rule tree depth first, handling each child's descendants before the child itself,
    /// and rewrites the operator in place on every boolean rule whose value is null, empty or "0".
    /// </summary>
    private static void UpdateBooleanRulesWithNo(Rule filterRule)
    {
        // A leaf rule, or a group with no children, ends the recursion here. The top-level rule is
        // never itself checked for the boolean type; only its descendants are.
        if (filterRule.Rules == null || filterRule.Rules.Count == 0)
        {
            return;
        }

        var rules = filterRule.Rules;
        for (int i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            UpdateBooleanRulesWithNo(rule);
            if (string.Equals(rule.Type, "boolean", StringComparison.Ordinal))
            {
                // The value is compared as text, so an integer 0 becomes "0" and is rewritten,
                // while a value whose text is "False" is left as it is.
                var valueStr = rule.Value?.ToString();
                if (valueStr.IsNullOrEmpty() || string.Equals(valueStr, "0", StringComparison.Ordinal))
                {
                    // an empty or zero boolean value means the field is not set or false
                    rule.Operator = "Not Set or False";
                }
            }
        }
    }

    private StructuredDataQueryResults PredicateQuery(IDbConnection connection)
    {
        // The four builders are declared outside the try so the finally block can return whichever
        // of them were taken from the pool, even when an exception stops the build part way.
        StringBuilder? sqlCteBase = null;
        StringBuilder? sqlItemsQuery = null;
        StringBuilder? sqlItemsColumns = null;
        StringBuilder? sqlSelectSort = null;
        try
        {
            // create the data type lookup dictionary
            var columnDataTypes = DynamicConverter.PropertyTypeDictionary<UrlResource>();
            if (_settings.ExplorerType == StructuredDataExplorerType.Object)
            {
               AddColumnsTypes(columnDataTypes, DynamicConverter.PropertyTypeDictionary<StructuredDataObject>());
            }
            else
            {
                AddColumnsTypes(columnDataTypes, DynamicConverter.PropertyTypeDictionary<StructuredDataProperty>());
            }

            var builder = new PredicateBuilder();
            PredicateBuilderResult? whereStatement = null;
            PredicateBuilderResult? subQuery = null;
            bool hasObjectTableJoin = false;

            if (_settings.NotIn)
            {
                // we are excluding URLs that have a structured data object or a structured data property
                // so look for the predicates that apply to the StructuredDataObject and the StructuredDataProperty tables as we need to build an extra
                // clause to add into the clause for the predicates that apply to the UrlResource table
                List<Predicate> urlResourcePredicates = new List<Predicate>();
                List<Predicate> structuredDataObjectPredicates = new List<Predicate>();
                // For example, a predicate on sdp.Name goes to the subquery list, while one on
                // u.Url, or on any unprefixed field, filters UrlResource directly.
                foreach (var predicate in _settings.Predicates)
                {
                    var predicateField = predicate.Field.AsSpan();
                    bool field = predicateField.StartsWith("sdo.") || predicateField.StartsWith("sdp.");
                    if (field)
                    {
                        structuredDataObjectPredicates.Add(predicate);
                    }
                    else
                    {
                        urlResourcePredicates.Add(predicate);
                    }
                }
                for (int i = 0; i < urlResourcePredicates.Count; i++)
                {
                    //we need to do the check for the sdo table join
                    if(urlResourcePredicates[i].Field.AsSpan().StartsWith("sdo."))
                    {
                        hasObjectTableJoin = true;
                        break;
                    }
                }
                // The URL predicates build the main WHERE with the default parameter names, and
                // the subquery uses the "n" prefix so that its names stay distinct when the two
                // dictionaries are merged.
                whereStatement = PredicateBuilder.Build(urlResourcePredicates, columnDataTypes);
                // build the sub query for the not in clause
                subQuery = PredicateBuilder.Build(structuredDataObjectPredicates, columnDataTypes, paramPrefix: "n");
            }
            else
            {
                // check whether any predicate applies to the structured data object table
                for (int i = 0; i < _settings.Predicates.Count; i++)
                {
                    // A predicate on an sdo. field means the object table is being filtered, which
                    // later adds the IsRef condition to both statements.
                    if (_settings.Predicates[i].Field.AsSpan().StartsWith("sdo."))
                    {
                        hasObjectTableJoin = true;
                        break;
                    }
                }
                whereStatement = PredicateBuilder.Build(_settings.Predicates, columnDataTypes);
            }
            // add in the rule checks
            if (_settings.Rule != null)
            {
                // The trailing AND is appended to the current SQL before that result is passed to
                // BuildRules. With no predicates, nothing precedes the rule SQL.
                if (whereStatement.Sql.Length > 0)
                {
                    whereStatement.Sql += " AND ";
                }

                // Boolean rules are rewritten before the rule SQL is built, so an empty or zero
                // value reaches BuildRules with the "Not Set or False" operator.
                UpdateBooleanRulesWithNo(_settings.Rule);
                whereStatement = PredicateBuilder.BuildRules(_settings.Rule, whereStatement);
            }

            bool hasCaseSensitiveLike = false;
            var sortPredicates = _settings.Predicates;
            for (int i = 0; i < sortPredicates.Count; i++)
            {
                var field = sortPredicates[i].Field.AsSpan();
                if (field.Equals("u.Url", StringComparison.Ordinal) ||
                    field.Equals("sdp.Name", StringComparison.Ordinal))
                {
                    hasCaseSensitiveLike = true;
                    break;
                }
            }

            // =============================
            // COUNT QUERY
            // =============================
            sqlCteBase = ObjectPools.StringBuilderPool.Get();

            if (hasCaseSensitiveLike)
            {
                sqlCteBase.AppendLine("PRAGMA case_sensitive_like = true;");
            }

            // the count needs to be the same as the list query - we need to add in distinct calls etc.
            // In NotIn mode only UrlResource is in FROM and each page is one row, so there is
            // nothing to group.
            if (_settings.Distinct && !_settings.NotIn)
            {
                // Object mode counts distinct EntityId values and Property mode counts distinct
                // SchemaType values, matching the GROUP BY added to the list query so the total
                // equals the number of grouped rows.
                if (_settings.ExplorerType == StructuredDataExplorerType.Object)
                {
                    sqlCteBase.Append("SELECT COUNT(DISTINCT sdo.EntityId) ");
                }
                else
                {
                    sqlCteBase.Append("SELECT COUNT(DISTINCT sdp.SchemaType) ");
                }
            }
            else
            {
                // Without Distinct, every row produced by the FROM clause is counted, which in
                // join mode means one per object or property row rather than one per page.
                sqlCteBase!.Append("SELECT COUNT(0) ");
            }

            // AddJoin writes the same FROM clause for both statements, so the count and the list
            // are taken over the same rows.
            AddJoin(sqlCteBase!);

            // When NotIn is set, the WHERE is needed even with no filter SQL, because the NOT IN
            // and crawl status filters are always added.
            if (whereStatement.Sql.Length > 0 || _settings.NotIn)
            {
                sqlCteBase.Append("WHERE ");

                if (_settings.NotIn)
                {
                    // These fixed tests and the NOT IN apply even when no predicate was given. The
                    // names are unqualified here, and in this mode UrlResource is the only table
                    // in the outer FROM.
                    sqlCteBase.Append("UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND u.UrlHash NOT IN (SELECT UrlHash FROM ");
                    if (_settings.ExplorerType == StructuredDataExplorerType.Object)
                        sqlCteBase.Append("StructuredDataObject sdo ");
                    else
                        sqlCteBase.Append("StructuredDataProperty sdp ");
                    // With no sdo. or sdp. predicate the subquery lists every page with structured
                    // data, so it takes no WHERE.
                    if (subQuery!.Sql.Length > 0)
                    {
                        sqlCteBase.Append(" WHERE ");
                        sqlCteBase.Append(subQuery.Sql);
                    }
                    // The closing parenthesis ends the subquery, so every AND appended after it
                    // belongs to the outer WHERE.
                    sqlCteBase.Append(')');

                    if (hasObjectTableJoin)
                    {
                        sqlCteBase.Append(" AND (sdo.IsRef IS NULL OR sdo.IsRef = 0) ");
                    }

                    // URL predicates are added after the NOT IN, so NotIn with only sdo. or sdp.
                    // predicates still lists every page passing the fixed tests that has no
                    // matching structured data.
                    if (whereStatement.Sql.IsNotNullOrEmpty())
                    {
                        // if there are clauses for the URL resource table as well
                        sqlCteBase.Append(" AND ");
                        sqlCteBase.Append(whereStatement.Sql);
                    }
                }
                else
                {
                    // Outside NotIn, the predicate and rule SQL is the whole WHERE body, with the
                    // IsRef test appended when the object table is filtered.
                    sqlCteBase!.Append(whereStatement.Sql);
                    if (hasObjectTableJoin)
                    {
                        sqlCteBase.Append(" AND (sdo.IsRef IS NULL OR sdo.IsRef = 0) ");
                    }
                }
            }
            else if (_settings.ExplorerType == StructuredDataExplorerType.Object)
            {
                if (hasObjectTableJoin)
                {
                    sqlCteBase.Append(" AND (sdo.IsRef IS NULL OR sdo.IsRef = 0) ");
                }
            }

            if (hasCaseSensitiveLike)
            {
                sqlCteBase.AppendLine("; PRAGMA case_sensitive_like = false;");
            }

            // =============================
            // DATA QUERY
            // =============================
            sqlItemsQuery = ObjectPools.StringBuilderPool.Get();
            if (hasCaseSensitiveLike)
            {
                sqlItemsQuery.AppendLine("PRAGMA case_sensitive_like = true;");
            }

            sqlItemsQuery.AppendLine("SELECT ");

            // build the columns string for the select list
            sqlItemsColumns = ObjectPools.StringBuilderPool.Get();
            // RowNumber is selected as a constant 0 placeholder and overwritten after conversion
            // with each row's position across all pages.
            sqlItemsColumns.Append(" 0 as RowNumber,");
            var columns = _settings.Columns;
            var columnsCount = columns.Count;
            // create a new list to avoid modifying the set search sharing the same column references
            var columnsForQuery = new List<ExplorerColumn>();
            // Example: the columns Title and sdo.EntityId become "u.Title,sdo.EntityId", since a
            // name with no dot is qualified with the UrlResource alias.
            for (int i = 0; i < columnsCount; i++)
            {
                var column = columns[i];
                var propertyName = column.PropertyName.AsSpan();
                if(_settings.NotIn && (propertyName.StartsWith("sdo.") || propertyName.StartsWith("sdp.")))
                {
                    // the structured data tables are not joined when excluding
                    continue;
                }
                columnsForQuery.Add(column);
                if (propertyName.IndexOf(".".AsSpan()) == -1)
                {
                    sqlItemsColumns.Append("u.");
                }
                sqlItemsColumns.Append(column.PropertyName);
                sqlItemsColumns.Append(',');
            }
            // The filtered list replaces the settings' columns, so the sort matching, headers and
            // result columns below only see columns present in this SELECT.
            _settings.Columns = columnsForQuery;
            // The loop leaves a comma after every name, including RowNumber, so the list always
            // ends in one before it is trimmed here.
            sqlItemsColumns.TrimComma();

            sqlItemsQuery.Append(sqlItemsColumns);

            AddJoin(sqlItemsQuery);
            if (whereStatement.Sql.Length > 0 || _settings.NotIn)
            {
                sqlItemsQuery.Append(" WHERE ");
                if (_settings.NotIn)
                {
                    sqlItemsQuery.Append("UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND u.UrlHash NOT IN (SELECT UrlHash FROM ");
                    if (_settings.ExplorerType == StructuredDataExplorerType.Object)
                        sqlItemsQuery.Append("StructuredDataObject sdo ");
                    else
                        sqlItemsQuery.Append("StructuredDataProperty sdp ");
                    if (subQuery!.Sql.Length > 0)
                    {
                        sqlItemsQuery.Append(" WHERE ");
                        sqlItemsQuery.Append(subQuery.Sql);
                    }
                    sqlItemsQuery.Append(") ");
                    if (hasObjectTableJoin)
                    {
                        sqlItemsQuery.Append(" AND (sdo.IsRef IS NULL OR sdo.IsRef = 0) ");
                    }
                    if (whereStatement.Sql.IsNotNullOrEmpty())
                    {
                        // if there are clauses for the URL resource table as well
                        sqlItemsQuery.Append(" AND ");
                        sqlItemsQuery.Append(whereStatement.Sql);
                    }
                }
                else
                {
                    sqlItemsQuery!.Append(whereStatement.Sql);
                    if (hasObjectTableJoin)
                    {
                        sqlItemsQuery.Append(" AND (sdo.IsRef IS NULL OR sdo.IsRef = 0) ");
                    }
                }
            }
            else if (_settings.ExplorerType == StructuredDataExplorerType.Object)
            {
                if (hasObjectTableJoin)
                {
                    sqlItemsQuery.Append(" AND (sdo.IsRef IS NULL OR sdo.IsRef = 0)");
                }
            }
            sqlItemsQuery.Append(' ');

            if (_settings.Distinct && !_settings.NotIn)
            {
                // Groups as the count counts: by sdo.EntityId in Object mode, by sdp.SchemaType in
                // Property mode, where sdo is not joined.
                sqlItemsQuery.Append(_settings.ExplorerType == StructuredDataExplorerType.Object ? " GROUP BY sdo.EntityId " : " GROUP BY sdp.SchemaType ");
            }

            if (_settings.Sort.HasItems())
            {
                sqlItemsQuery.Append(" ORDER BY ");
                sqlSelectSort = ObjectPools.StringBuilderPool.Get();
                var sortList = _settings.Sort;
                int sortCount = sortList.Count;
                for (int i = 0; i < sortCount; i++)
                {
                    var sort = sortList[i];
                    bool found = false;
                    // A sort field is used only when it equals a selected column's PropertyName
                    // exactly, compared ordinally and case-sensitively. Sorts on columns that are
                    // not shown, or that were dropped in NotIn mode, are skipped.
                    for (int j = 0; j < _settings.Columns.Count; j++)
                    {
                        if (string.Equals(_settings.Columns[j].PropertyName, sort.Field, StringComparison.Ordinal))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found) continue;

                    // Sort fields get the same qualification as columns: "Title" sorts as u.Title,
                    // while "sdp.Name" is used as written.
                    if (sort.Field.AsSpan().IndexOf('.') > -1)
                    {
                        sqlSelectSort.Append(sort.Field);
                    }
                    else
                    {
                        sqlSelectSort.Append("u.");
                        sqlSelectSort.Append(sort.Field);
                    }

                    // Any operator other than Asc sorts descending.
                    sqlSelectSort.Append(sort.Operator == SortOperator.Asc ? " ASC," : " DESC,");
                }

                if (sqlSelectSort.Length > 0)
                {
                    sqlSelectSort.TrimComma();
                    sqlItemsQuery.Append(sqlSelectSort);
                }
            }

            int skipRows = 0;
            if (_pageSize > 0)
            {
                sqlItemsQuery.Append(" LIMIT ");
                sqlItemsQuery.Append(_pageSize);

                // Example: page 3 with a page size of 50 skips (3 - 1) * 50 = 100 rows, giving
                // LIMIT 50 OFFSET 100, while page 0 or 1 adds no OFFSET.
                if (_pageNumber > 1)
                {
                    //offset is 0 based, and we want to start returning rows from the row after our (pagenumber-1)*pagesize
                    skipRows = (_pageNumber - 1) * _pageSize;
                }
                if (skipRows > 0)
                {
                    sqlItemsQuery.Append(" OFFSET ");
                    sqlItemsQuery.Append(skipRows);
                }
            }
            // This is the where result's own dictionary, so the merge below adds the subquery
            // entries into it, and the same set is used for the count and the list.
            var dapperParameters = whereStatement.Parameters;

            if (subQuery != null)
            {
                // Subquery parameters are merged into the where dictionary, so one parameter set
                // serves both queries; their names differ by the n prefix, and the one key both can
                // hold, the unused DummyNull of an empty check, is null in both, so it is added once.
                foreach (var param in subQuery.Parameters.Keys)
                {
                    dapperParameters.TryAdd(param, subQuery.Parameters[param]);
                }
            }

            var parameters = new DynamicParameters(dapperParameters);
            var sqlCountQuery = sqlCteBase.ToString();
            // The count runs first; when it returns zero, the list query is never sent.
            var total = connection.ExecuteScalar<int>(
                sqlCountQuery,
                param: parameters
            );
            // Headers come from the filtered column list, so they follow the SELECT order apart
            // from the leading RowNumber.
            var headers = _settings.Columns.Select(c => (c.PropertyName)).ToList();

            var propertyTypes = new List<Type>();
            propertyTypes.Add(typeof(UrlResource));
            if (_settings.ExplorerType == StructuredDataExplorerType.Object)
                propertyTypes.Add(typeof(StructuredDataObject));
            else propertyTypes.Add(typeof(StructuredDataProperty));
            
            // Header names are resolved against UrlResource and then the joined table's type, the
            // same pair of types used to build the column type map.
            var columnList = DataBuilder.HeaderNames(headers.ToList(), propertyTypes.ToArray(), false);
            
            if (total == 0)
            {
                // A zero count returns null Items, while the error path below returns an empty
                // list.
                return new StructuredDataQueryResults
                {
                    Items = null,
                    Total = total,
                    Columns = headers,
                    Headers = columnList
                };
            }
            var sqlListQuery = sqlItemsQuery.ToString();

            // Each raw row is converted using the column type map built at the start, and the
            // resulting items are then numbered.
            var items = DynamicConverter.ConvertList(connection.Query(sqlListQuery, param: parameters).AsList(), columnDataTypes);

            if (_pageSize > 0 && items != null)
            {
                // Row numbers continue across pages: with skipRows at 100, the first row of page 3
                // becomes 101, the next 102, and so on.
                int offset = (skipRows) + 1;
                for (int i = 0, n = items.Count; i < n; i++)
                {
                    // set the row number on each dynamic item
                    ((dynamic)items[i]).RowNumber = offset;
                    offset++;
                }
            }

            return new StructuredDataQueryResults
            {
                Items = items,
                Total = total,
                Columns = headers,
                Headers = columnList
            };
        }
        catch (Exception ex)
        {
            // A failure anywhere in building or running either query comes back as an Error with
            // an empty item list and a zero total, and Columns and Headers are not set on this
            // path.
            var message = ex.Message;
            if(message.Contains("Query logic failed error or corrupt", StringComparison.Ordinal))
            {
                // Only the matching phrase is replaced with "SQL logic error or missing database";
                // the rest of the message is kept as it was.
                message = message.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");
            }
            return new StructuredDataQueryResults
            {
                Error = message,
                Items = new List<object>(),
                Total = 0
            };
        }
        finally
        {
            // Each builder is returned only if it was taken. An early exception can leave some of
            // them null, and sqlSelectSort stays null when there is no sort.
            if (sqlCteBase != null)
                ObjectPools.Return(sqlCteBase);
            if (sqlItemsQuery != null)
                ObjectPools.Return(sqlItemsQuery);
            if (sqlItemsColumns != null)
                ObjectPools.Return(sqlItemsColumns);
            if (sqlSelectSort != null)
                ObjectPools.Return(sqlSelectSort);
        }
    }

    /// <summary>
    /// With the inner join, only pages with at least one object or property row are kept, and a
    /// page appears once per such row unless the list query groups them. In NotIn mode, FROM holds
    /// only UrlResource and the structured data tables are reached through the NOT IN subquery.
    /// </summary>
    private void AddJoin(StringBuilder sql)
    {
        sql.Append(" FROM UrlResource u ");
        if (!_settings.NotIn)
        {
            if (_settings.ExplorerType == StructuredDataExplorerType.Object)
            {
                sql.Append(" INNER JOIN StructuredDataObject sdo ON sdo.UrlHash = u.UrlHash ");
            }
            else
            {
                sql.Append(" INNER JOIN StructuredDataProperty sdp ON sdp.UrlHash = u.UrlHash ");
            }
        }
    }

    /// <summary>
    /// Copies the joined table's column types into the lookup without overwriting: TryAdd keeps the
    /// existing UrlResource type for any shared name, and a null source adds nothing.
    /// </summary>
    private static void AddColumnsTypes(IDictionary<string, Type> columnDataTypes, IDictionary<string, Type> joinColumnDataTypes)
    {
        if(joinColumnDataTypes == null)
        {
            return;
        }
        foreach (var (key, type) in joinColumnDataTypes)
        {
            columnDataTypes.TryAdd(key, type);
        }
    }
}
