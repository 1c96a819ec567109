/*
 * Builds and runs two SQLite queries over crawled URLs in UrlResource, each LEFT OUTER JOINed to
 * one JavaScriptSnippetResult alias per snippet summary: a COUNT query for the filtered total and
 * a paged data query for the rows. Execute initialises the settings and hands off to
 * PredicateQuery. PredicateQuery merges the predicates and rule tree into a WHERE clause,
 * assembles SELECT, JOIN, ORDER BY and LIMIT/OFFSET text through AddSelect, AddJoin and AddWhere,
 * and builds the header list. A snippet's position in the summary list, counted from 1, is its
 * alias number js1, js2 and so on in every one of these steps, so the list must keep one order for
 * the whole query. After the data query, the JSON array or error text of each multi-column snippet
 * is spread into per-column keys, and failures come back as an Error on the result rather than
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Predicate = Dalrotix.WebsiteAuditor.Reporting.Predicate;
using Rule = Dalrotix.Core.QueryBuilder.QueryFilter.Rule;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports
{
    /// <summary>
    /// Holds the crawl, snippet summaries, settings and paging for a single request, and builds
    /// plain SQL text; filter values travel separately as the predicate builder's parameters,
    /// passed through Dapper.
    /// </summary>
    public sealed class JavaScriptSnippetQuery : IDatabaseQuery<JavaScriptSnippetQueryResults>
    {
        /// <summary>
        /// Upper bound on snippet joins; with UrlResource u this keeps a join at 64 tables,
        /// SQLite's limit. AddJoin stops after this many joins are written, while AddSelect, the
        /// header loop and the JSON step stop after this many summaries.
        /// </summary>
        const int MaxSqliteJoins = 63;

        private readonly JavaScriptSnippetQuerySettings _settings;
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        /// <summary>
        /// Snippet summaries in alias order: index 0 becomes js1, index 1 becomes js2. Summaries
        /// with ColumnNames hold a JSON array of values; those without hold a single Value shown
        /// under ColumnHeader.
        /// </summary>
        private readonly List<JavaScriptSnippets.JavaScriptSnippetSummary> _snippetSummaries;
        /// <summary>
        /// Page number counted from 1; 0 and 1 both give the first page with no OFFSET.
        /// </summary>
        private readonly int _pageNumber = 0;
        /// <summary>
        /// Rows per page; zero or less drops LIMIT and returns every matching row.
        /// </summary>
        private readonly int _pageSize = 50;

        public JavaScriptSnippetQuery(WebsiteAuditCrawl websiteAuditCrawl, List<JavaScriptSnippets.JavaScriptSnippetSummary> snippetSummaries, JavaScriptSnippetQuerySettings settings, int pageNumber = 0, int pageSize = 50)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _snippetSummaries = snippetSummaries;
            _settings = settings;
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        /// <summary>
        /// Init runs on the settings before any SQL is built, since PredicateQuery reads
        /// Predicates, Rule, Columns and Sort from them.
        /// </summary>
        public JavaScriptSnippetQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
        {
            _settings.Init();
            return PredicateQuery(connection);
        }

        /// <summary>
        /// For boolean rules, the UI sends "Yes" or "No" operators, which needs to be converted
        /// server-side into something the DB query can understand.
        /// </summary>
        private static void UpdateBooleanRulesWithNo(Rule filterRule)
        {
            // A rule with no children stops the recursion. Only child rules are checked, so a
            // boolean type on the rule passed in at the top is left as it is.
            if (filterRule.Rules == null || filterRule.Rules.Count == 0)
                return;

            var rules = filterRule.Rules;
            for (var i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // Children are rewritten depth first, so nested groups at any level get the same
                // treatment before the parent's own check.
                UpdateBooleanRulesWithNo(rule);

                if (rule.Type.AsSpan().Equals("boolean".AsSpan(), StringComparison.Ordinal))
                {
                    var strVal = rule.Value?.ToString();
                    // Null, empty and "0" all count as No; a value of 0 gets the "Not Set or
                    // False" operator, while "1" keeps the operator sent by the UI.
                    if (strVal.IsNullOrEmpty() || strVal.AsSpan().Equals("0".AsSpan(), StringComparison.Ordinal))
                    {
                        rule.Operator = "Not Set or False";
                    }
                }
            }
        }

        /// <summary>
        /// Pooled builders are declared outside the try so the finally block can return any that
        /// were taken, even when building or running the SQL throws partway.
        /// </summary>
        private JavaScriptSnippetQueryResults PredicateQuery(IDbConnection connection)
        {
            StringBuilder sqlQ = null;
            StringBuilder sqlBuilder = null;
            StringBuilder sqlSelect = null;
            StringBuilder sqlSort = null;
            StringBuilder sqlFilter = null;

            try
            {
                // Property name to type map of UrlResource, used both to build typed predicate SQL
                // and to convert the returned rows.
                var propertyTypes = DynamicConverter.PropertyTypeDictionary<UrlResource>();

                var predicateBuilder = new PredicateBuilder();
                // Predicates become SQL text plus parameter values; the rule tree is added after
                // them when one is set.
                var predicateBuilderResults = PredicateBuilder.Build(_settings.Predicates, propertyTypes);

                if (_settings.Rule != null)
                {
                    if (predicateBuilderResults.Sql.Length > 0)
                    {
                        // BuildRules adds to the existing text, so the AND is written first only
                        // when there is already predicate SQL to join with.
                        predicateBuilderResults.Sql += " AND ";
                    }

                    UpdateBooleanRulesWithNo(_settings.Rule);
                    predicateBuilderResults = PredicateBuilder.BuildRules(_settings.Rule, predicateBuilderResults);
                }

                var case_insensitive = false;

                // make the LIKE query case sensitive if URL filter is in force
                for (var i = 0; i < _settings.Predicates.Count; i++)
                {
                    // Only an exact, ordinal match on the field "u.Url" turns this on; one match
                    // is enough and the loop stops there.
                    if (_settings.Predicates[i].Field.AsSpan().Equals("u.Url".AsSpan(), StringComparison.Ordinal))
                    {
                        case_insensitive = true;
                        break;
                    }
                }

                sqlQ = ObjectPools.StringBuilderPool.Get();

                if (case_insensitive)
                {
                    sqlQ.AppendLine("PRAGMA case_sensitive_like = true;");
                }

                // Count query: FROM and joins from AddJoin with the predicate result, then the
                // base WHERE plus filters. With no filter SQL, AddJoin writes no snippet joins
                // here.
                sqlQ.Append($"SELECT COUNT(0) ");
                AddJoin(sqlQ, predicateBuilderResults);
                AddWhere(sqlQ, predicateBuilderResults);

                if (case_insensitive)
                {
                    sqlQ.AppendLine("; PRAGMA case_sensitive_like = false;");
                }

                sqlBuilder = ObjectPools.StringBuilderPool.Get();

                if (case_insensitive)
                {
                    sqlBuilder.AppendLine("PRAGMA case_sensitive_like = true;");
                }

                sqlBuilder.AppendLine("SELECT ");

                sqlSelect = ObjectPools.StringBuilderPool.Get();
                // RowNumber is a placeholder 0 here; after the query each row gets its position on
                // the page plus the offset.
                sqlSelect.Append($" 0 as RowNumber,");

                var columns = _settings.Columns;
                var numColumns = columns.Count;

                for (var i = 0; i < numColumns; i++)
                {
                    var c = columns[i];
                    var propertyName = c.PropertyName.AsSpan();

                    if (propertyName.StartsWith("js".AsSpan(), StringComparison.Ordinal))
                    {
                        // JS snippet columns not from UrlResource, don't add those here
                        continue;
                    }

                    // Names that fail IsColumnReference are dropped rather than placed into the
                    // SQL text.
                    if (!IsColumnReference(c.PropertyName))
                    {
                        continue;
                    }

                    // An undotted name is a UrlResource column and gets the u. alias, so "Title"
                    // becomes "u.Title,"; a dotted name is copied as it stands.
                    if (propertyName.IndexOf('.') == -1)
                    {
                        sqlSelect.Append("u.");
                    }

                    sqlSelect.Append(c.PropertyName);
                    sqlSelect.Append(",");
                }

                // Snippet columns follow the UrlResource ones; TrimComma is applied before FROM
                // because every column above is written with a trailing comma.
                AddSelect(sqlSelect);
                sqlSelect.TrimComma();
                sqlBuilder.Append(sqlSelect);
                // No predicate result is passed, so AddJoin sees null and joins the requested
                // snippets whether or not any filter exists.
                AddJoin(sqlBuilder);
                AddWhere(sqlBuilder, predicateBuilderResults);
                sqlBuilder.Append(" ");

                if (_settings.Sort.HasItems())
                {
                    sqlSort = ObjectPools.StringBuilderPool.Get();

                    for (var i = 0; i < _settings.Sort.Count; i++)
                    {
                        var sort = _settings.Sort[i];
                        var sortField = sort.Field.AsSpan();
                        var validColumn = false;

                        for (var j = 0; j < numColumns; j++)
                        {
                            // A sort field is used only if it exactly matches a requested column
                            // name, and it must also pass IsColumnReference.
                            if (columns[j].PropertyName.AsSpan().Equals(sortField, StringComparison.Ordinal))
                            {
                                validColumn = true;
                                break;
                            }
                        }

                        if (!validColumn || !IsColumnReference(sort.Field))
                        {
                            continue;
                        }

                        // With both fields requested, sorts js1.value descending and Title
                        // ascending give ORDER BY cast(js1.value as text) DESC,u.Title ASC.
                        if (sortField.IndexOf('.') > -1)
                        {
                            // JSON values must be explicitly cast since they are serialized on the DB side
                            if (sortField.StartsWith("js".AsSpan(), StringComparison.Ordinal))
                            {
                                sqlSort.Append($"cast({sort.Field} as text)");
                            }
                            else
                            {
                                sqlSort.Append(sort.Field);
                            }
                        }
                        else
                        {
                            sqlSort.Append($"u.{sort.Field}");
                        }

                        sqlSort.Append(sort.Operator == SortOperator.Asc ? $" ASC," : $" DESC,");
                    }

                    // If every sort field was skipped, no ORDER BY is written at all.
                    if (sqlSort.Length > 0)
                    {
                        sqlBuilder.Append(" ORDER BY ");
                        sqlSort.TrimComma();
                        sqlBuilder.Append(sqlSort);
                    }
                }

                var offset = 0;

                // Page 3 with size 50 gives offset (3 - 1) * 50 = 100, so LIMIT 50 OFFSET 100;
                // page 0 or 1 leaves offset 0 and writes only LIMIT.
                if (_pageSize > 0)
                {
                    sqlBuilder.Append(" LIMIT ");
                    sqlBuilder.Append(_pageSize);

                    if (_pageNumber > 1)
                    {
                        offset = ((_pageNumber - 1) * _pageSize);
                    }

                    if (offset > 0)
                    {
                        sqlBuilder.Append(" OFFSET ");
                        sqlBuilder.Append(offset);
                    }
                }

                if (case_insensitive)
                {
                    sqlBuilder.AppendLine("; PRAGMA case_sensitive_like = false;");
                }

                // One parameter set serves both queries, since both use the same WHERE text.
                var dynamicParameters = new DynamicParameters(predicateBuilderResults.Parameters);
                var sql = sqlQ.ToString();
                // The count runs first; its total is returned with the headers even when no rows
                // are fetched.
                var total = connection.ExecuteScalar<int>(sql, dynamicParameters);

                // Columns lists every requested name, including js references that have no
                // UrlResource property.
                var columnNames = new List<string>(
                    columns.Select(c => c.PropertyName));

                var columnTypes = new List<Type>();
                columnTypes.Add(typeof(UrlResource));

                var i2 = 0;
                // Headers start from the requested names resolved against UrlResource; snippet
                // headers are then added in alias order.
                var headers = DataBuilder.HeaderNames(columnNames, columnTypes.ToArray(), false);
                // True when the caller requested specific columns; false means every snippet's
                // headers are included.
                var nonDefaultHeader = columns.HasItems();
                var maxSummaries = _snippetSummaries.Count;
                for (var i = 0; i < maxSummaries; i++)
                {
                    var summary = _snippetSummaries[i];
                    i2++;

                    // A multi-column snippet gives one header per ColumnNames entry; a requested
                    // column is matched by js{n}.column{k}, so js2.column0 is the first column of
                    // the second snippet.
                    if (summary.ColumnNames != null && summary.ColumnNames.Count > 0)
                    {
                        for (var j = 0; j < summary.ColumnNames.Count; j++)
                        {
                            var colName = summary.ColumnNames[j];

                            if (!nonDefaultHeader)
                            {
                                headers.Add(colName);
                            }
                            else
                            {
                                // Check if this specific column is in the requested columns
                                var colRef = $"js{i2}.column{j}";
                                for (var k = 0; k < numColumns; k++)
                                {
                                    if (columns[k].PropertyName.AsSpan().Equals(colRef.AsSpan(), StringComparison.Ordinal))
                                    {
                                        headers.Add(colName);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Figure out if column is wanted
                        if (!nonDefaultHeader)
                        {
                            headers.Add(summary.ColumnHeader);
                        }
                        else
                        {
                            // A single-value snippet is matched by js{n}.value and gives its
                            // ColumnHeader.
                            var colRef = $"js{i2}.value";
                            for (var j = 0; j < numColumns; j++)
                            {
                                if (columns[j].PropertyName.AsSpan().Equals(colRef.AsSpan(), StringComparison.Ordinal))
                                {
                                    headers.Add(summary.ColumnHeader);
                                    break;
                                }
                            }
                        }
                    }

                    // Stops at the same 63-summary cap used by AddSelect.
                    if (i2 == MaxSqliteJoins)
                    {
                        break;
                    }
                }

                // With no matching rows the data query is skipped and Items is null, while Columns
                // and Headers are still filled.
                if (total == 0)
                {
                    return new JavaScriptSnippetQueryResults { Items = null, Total = total, Columns = columnNames, Headers = headers };
                }

                var sql2 = sqlBuilder.ToString();
                var data = connection.Query(sql2,
                            dynamicParameters,
                            buffered: true).AsList();

                // Rows are converted using the UrlResource property types; a null result skips all
                // post-processing.
                var list = DynamicConverter.ConvertList(data, propertyTypes);

                // process data, entry by entry
                if (list != null)
                {
                    // Row numbers continue across pages: page 3 of size 50 numbers its rows 101 to
                    // 150.
                    var rowId = offset + 1;

                    var listCount = list.Count;
                    for (var i = 0; i < listCount; i++)
                    {
                        // update row number returned from query
                        ((dynamic)list[i]).RowNumber = rowId++;

                        // Only rows exposed as a dictionary can take the added js column keys; any
                        // other row keeps just its RowNumber.
                        if (!(list[i] is IDictionary<string, object> dictionary))
                        {
                            continue;
                        }

                        // JSON DESERIALIZATION HAPPENS HERE - post-query, small result set
                        var js = 0;
                        // js counts summaries from 1 in the same order as AddSelect, so
                        // js{js}_serialized names the alias AddSelect wrote for this snippet.
                        for (var j = 0; j < maxSummaries; j++)
                        {
                            var summary = _snippetSummaries[j];
                            js++;

                            // If snippet has ColumnNames, deserialize the JSON array
                            if (summary.ColumnNames != null && summary.ColumnNames.Count > 0)
                            {
                                var serializedKey = $"js{js}_serialized";
                                var errorKey = $"js{js}_error";

                                // A missing key, when the snippet was not selected, or a null
                                // value, as from a LEFT JOIN with no matching row, leaves the
                                // column keys unset.
                                if (dictionary.TryGetValue(serializedKey, out var jsonValue) && jsonValue != null)
                                {
                                    try
                                    {
                                        var columnValues = JsonSerializer.Deserialize<string[]>(jsonValue.ToString());
                                        if (columnValues != null)
                                        {
                                            // Values pair up by position with ColumnNames: extra
                                            // array items are ignored, missing ones leave later
                                            // keys unset, and a null item becomes an empty string.
                                            for (var k = 0; k < summary.ColumnNames.Count && k < columnValues.Length; k++)
                                            {
                                                var dictKey = $"js{js}_column{k}";
                                                dictionary[dictKey] = columnValues[k] ?? string.Empty;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // Ignore deserialization errors
                                    }
                                }

                                // Handle errors - write error to column columns
                                if (dictionary.TryGetValue(errorKey, out var errorValue) && errorValue != null && !string.IsNullOrEmpty(errorValue.ToString()))
                                {
                                    // A non-empty error overwrites every column of this snippet
                                    // with the error text, including values just read from the
                                    // JSON.
                                    for (var k = 0; k < summary.ColumnNames.Count; k++)
                                    {
                                        var dictKey = $"js{js}_column{k}";
                                        dictionary[dictKey] = errorValue.ToString();
                                    }
                                }

                                // Clean up temp keys
                                dictionary.Remove(serializedKey);
                                // Both temporary keys are removed even if never present, so a
                                // multi-column snippet leaves only js{n}_column{k} keys in the
                                // row.
                                dictionary.Remove(errorKey);
                            }

                            // Same 63-summary cap as AddSelect, so no alias past js63 is looked
                            // up.
                            if (js == MaxSqliteJoins)
                            {
                                break;
                            }
                        }
                    }
                }

                return new JavaScriptSnippetQueryResults { Items = list, Total = total, Columns = columnNames, Headers = headers };
            }
            catch (Exception ex)
            {
                var msg = ex.Message;

                // Only this exact message text is rewritten; any other message is returned
                // unchanged.
                if (msg.Contains("Query logic failed error or corrupt", StringComparison.Ordinal))
                {
                    msg = msg.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");
                }

                // On failure Items is an empty list and Total is zero, with no Columns or Headers
                // set.
                return new JavaScriptSnippetQueryResults
                {
                    Error = msg,
                    Items = new List<dynamic>(),
                    Total = 0
                };
            }
            finally
            {
                // Each builder taken from the pool is returned once here, on success and on
                // failure alike.
                if (sqlQ != null) ObjectPools.Return(sqlQ);
                if (sqlBuilder != null) ObjectPools.Return(sqlBuilder);
                if (sqlSelect != null) ObjectPools.Return(sqlSelect);
                if (sqlSort != null) ObjectPools.Return(sqlSort);
                if (sqlFilter != null) ObjectPools.Return(sqlFilter);
            }
        }

        /// <summary>
        /// Writes FROM UrlResource u and, for the data query or when filter SQL exists, one LEFT
        /// OUTER JOIN per wanted snippet, aliased js{n} by its 1-based position and matched on
        /// UrlHash and the snippet's KeyHash.
        /// </summary>
        private void AddJoin(StringBuilder sql, PredicateBuilderResult predicateBuilderResults = null)
        {
            sql.Append($" FROM UrlResource u ");

            // With no requested columns every snippet is joined; otherwise only those with a
            // requested js{n}.value or js{n}.column{k}.
            var addColumns = !_settings.Columns.HasItems();
            var columns = _settings.Columns;
            var numColumns = columns.Count;

            // valid predicate builder result is required,
            // otherwise JOIN will be added for explorer column selected items alone,
            // which is not correct for checking valid snippets
            if (predicateBuilderResults == null || predicateBuilderResults.Sql.Length > 0)
            {
                var snipJoin = 0;
                var joinCount = 0;
                var snippetCount = _snippetSummaries.Count;
                for (var i = 0; i < snippetCount; i++)
                {
                    var result = _snippetSummaries[i];
                    // snipJoin counts every summary, joined or not, so aliases stay tied to list
                    // position; if only the third snippet is wanted, the single join is js3.
                    snipJoin++;

                    var addJoin = addColumns;

                    if (!addJoin)
                    {
                        // check if this JOINed value (may have multiple columns) is a selected value
                        if (result.ColumnNames != null && result.ColumnNames.Count > 0)
                        {
                            // Check if any of the column values are selected
                            for (var j = 0; j < result.ColumnNames.Count; j++)
                            {
                                var colRef = $"js{snipJoin}.column{j}";
                                for (var k = 0; k < numColumns; k++)
                                {
                                    if (columns[k].PropertyName.AsSpan().Equals(colRef.AsSpan(), StringComparison.Ordinal))
                                    {
                                        addJoin = true;
                                        break;
                                    }
                                }
                                if (addJoin)
                                    break;
                            }
                        }
                        else
                        {
                            var snippetRef = $"js{snipJoin}.value";
                            for (var j = 0; j < numColumns; j++)
                            {
                                if (columns[j].PropertyName.AsSpan().Equals(snippetRef.AsSpan(), StringComparison.Ordinal))
                                {
                                    addJoin = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (addJoin)
                    {
                        // KeyHash is written into the SQL as a literal formatted with the
                        // invariant culture.
                        sql.Append(CultureInfo.InvariantCulture, $" LEFT OUTER JOIN JavaScriptSnippetResult js{snipJoin} on u.UrlHash = js{snipJoin}.UrlHash and js{snipJoin}.KeyHash = {result.KeyHash} ");
                        joinCount++;
                    }

                    // This cap counts joins actually written, so skipped snippets do not use up
                    // any of the 63.
                    if (joinCount == MaxSqliteJoins)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only names of ASCII letters, digits, underscores and dots that neither start nor
        /// end with a dot: "js1.value" passes, while "u.Url desc" (space), ".Title" and null or
        /// empty names fail.
        /// </summary>
        private static bool IsColumnReference(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] == '.' || name[^1] == '.')
            {
                return false;
            }

            foreach (var ch in name)
            {
                if (!char.IsAsciiLetterOrDigit(ch) && ch != '_' && ch != '.')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every query is limited to rows with UrlType 0, CrawlStatus 1 and ContentType 1; filter
        /// SQL is ANDed after that fixed condition when it is non-empty.
        /// </summary>
        private static void AddWhere(StringBuilder sql, PredicateBuilderResult predicateBuilderResults)
        {
            sql.Append($"WHERE (UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1) ");
            if (!string.IsNullOrEmpty(predicateBuilderResults.Sql))
            {
                sql.Append(" AND ");
                sql.Append(predicateBuilderResults.Sql);
            }
        }

        /// <summary>
        /// Adds snippet columns to the SELECT list in alias order, each ending with a comma, and
        /// stops after 63 summaries.
        /// </summary>
        private void AddSelect(StringBuilder sql)
        {
            var j = 0;
            var addColumns = !_settings.Columns.HasItems();
            var selectedColumns = _settings.Columns;
            var numColumns = selectedColumns.Count;
            var snippetCount = _snippetSummaries.Count;

            for (var i = 0; i < snippetCount; i++)
            {
                var result = _snippetSummaries[i];
                j++;

                // A multi-column snippet is selected as raw SerializedValues and Error, aliased
                // js{n}_serialized and js{n}_error, which PredicateQuery splits into columns after
                // the query.
                if (result.ColumnNames != null && result.ColumnNames.Count > 0)
                {
                    // Snippet has explicit columns - check if ANY column is selected
                    var hasAnySelectedColumn = addColumns;

                    if (!hasAnySelectedColumn)
                    {
                        for (var c = 0; c < result.ColumnNames.Count; c++)
                        {
                            var selColRef = $"js{j}.column{c}";
                            for (var k = 0; k < numColumns; k++)
                            {
                                if (selectedColumns[k].PropertyName.AsSpan().Equals(selColRef.AsSpan(), StringComparison.Ordinal))
                                {
                                    hasAnySelectedColumn = true;
                                    break;
                                }
                            }
                            if (hasAnySelectedColumn)
                                break;
                        }
                    }

                    if (hasAnySelectedColumn)
                    {
                        // Query returns the serialized values and the error
                        sql.Append(CultureInfo.InvariantCulture, $" js{j}.SerializedValues as 'js{j}_serialized',");
                        sql.Append(CultureInfo.InvariantCulture, $" js{j}.Error as 'js{j}_error',");
                    }
                }
                else
                {
                    // Non-JSON snippet
                    if (addColumns)
                    {
                        // Single quotes in the header are doubled so it stays valid inside the
                        // quoted alias, so Don't becomes 'Don''t'.
                        var escapedHeader = result.ColumnHeader.Replace("'", "''");
                        sql.Append(CultureInfo.InvariantCulture, $" js{j}.Value as '{escapedHeader}',");
                    }
                    else
                    {
                        // When columns were requested, the value is selected only if js{n}.value
                        // is among them.
                        var valueKey = $"js{j}.value";
                        for (var k = 0; k < numColumns; k++)
                        {
                            if (selectedColumns[k].PropertyName.AsSpan().Equals(valueKey.AsSpan(), StringComparison.Ordinal))
                            {
                                var escapedHeader = result.ColumnHeader.Replace("'", "''");
                                sql.Append(CultureInfo.InvariantCulture, $" js{j}.Value as '{escapedHeader}',");
                                break;
                            }
                        }
                    }
                }

                // Same cap as the header and JSON loops, so the aliases selected here never go
                // past js63.
                if (j == MaxSqliteJoins)
                {
                    break;
                }
            }
        }
    }
}
