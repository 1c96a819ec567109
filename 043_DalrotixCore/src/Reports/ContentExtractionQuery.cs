/*
 * Builds and runs a paged SQLite report over crawled pages in UrlResource, adding one column per
 * extracted content value from ContentExtractionData. PredicateQuery merges column types and turns
 * the settings' predicates and rule tree into WHERE SQL. It counts the matching rows, then
 * assembles a SELECT from the chosen columns, AddSelect aliases, AddJoin joins, AddWhere filters,
 * an ORDER BY and LIMIT/OFFSET. AddJoin, AddSelect and the sort code walk the extraction summaries
 * in list order and number their values ced1, ced2 and so on, so one name means one value in each.
 * Failures come back as an error result, and pooled string builders are returned in a finally
 * block.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentSearch;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports;

/// <summary>
/// The constructor only stores its inputs. Settings are initialised and all SQL is built fresh on
/// each call to Execute.
/// </summary>
public sealed class ContentExtractionQuery : IDatabaseQuery<ContentExtractionQueryResults>
{
    /// <summary>
    /// Supplies the selected columns, sort entries, predicates and an optional rule tree. An empty
    /// column list means every extraction value is shown (auto columns).
    /// </summary>
    private readonly ContentExtractionQuerySettings _settings;
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    /// <summary>
    /// Order matters here. Each summary takes the next one or Columns consecutive cedN numbers, and
    /// a summary whose Columns is zero or less takes none.
    /// </summary>
    private readonly List<ExtractedContentSummary> _extractedContentSummaries;
    /// <summary>
    /// Page numbers are effectively 1-based: 0 and 1 both give the first page.
    /// </summary>
    private readonly int _pageNumber;
    /// <summary>
    /// A size of zero or less turns off LIMIT, OFFSET and row numbering.
    /// </summary>
    private readonly int _pageSize;

    /// <summary>
    /// Counting UrlResource itself, 63 joins keep one statement within SQLite's limit of 64 tables
    /// in a join. Extraction values past the cap get no join, and AddSelect reads them through
    /// correlated subqueries instead.
    /// </summary>
    internal const int MaxSqliteJoins = 63;

    public ContentExtractionQuery(WebsiteAuditCrawl websiteAuditCrawl, List<ExtractedContentSummary> extractedContentSummaries, ContentExtractionQuerySettings settings, int pageNumber = 0, int pageSize = 50)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _extractedContentSummaries = extractedContentSummaries;
        _settings = settings;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public ContentExtractionQueryResults Execute(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction)
    {
        // Init is called on the settings before PredicateQuery reads them, so every execution
        // starts from initialised settings.
        _settings.Init();
        return PredicateQuery(connection);
    }

    /// <summary>
    /// Walks the rule tree so that each child's subtree is handled before the child itself. For a
    /// rule whose Type is exactly "boolean" and whose value is null, empty or the string "0", it
    /// rewrites the operator to "Not Set or False". Other values, such as "1", keep their operator.
    /// A rule with no children ends the recursion.
    /// </summary>
    private static void UpdateBooleanRulesWithNo(
        Rule filterRule)
    {
        if (filterRule.Rules == null || filterRule.Rules.Count == 0)
        {
            return;
        }

        foreach (Rule rule in filterRule.Rules)
        {
            UpdateBooleanRulesWithNo(rule);

            if (!rule.Type.AsSpan().Equals("boolean".AsSpan(), StringComparison.Ordinal))
            {
                continue;
            }

            // The value arrives as an object and is compared by its string form. An integer 0
            // prints "0" and matches, while a bool false prints "False" and does not.
            var value = rule.Value?.ToString();

            if (!value.IsNullOrEmpty() && !value.AsSpan().Equals("0".AsSpan(), StringComparison.Ordinal))
            {
                continue;
            }

            rule.Operator = "Not Set or False";
        }
    }

    /// <summary>
    /// Returns either a page of rows with the total count, column names and headers, or an error
    /// result. Exceptions raised while building or running the SQL are caught below rather than
    /// thrown.
    /// </summary>
    private ContentExtractionQueryResults PredicateQuery(System.Data.IDbConnection connection)
    {
        // These are declared outside the try so that the finally block can return whichever
        // builders were taken from the pool before a failure.
        StringBuilder? sqlCount = null;
        StringBuilder? sql = null;
        StringBuilder? selectSql = null;
        StringBuilder? sortSql = null;
        StringBuilder? rowNumberSql = null;

        try
        {
            // The merged type map drives both predicate building and the conversion of result
            // rows. This lets filters and output use UrlResource and ContentSearchData property
            // names.
            var columnDataTypes = DynamicConverter.PropertyTypeDictionary<UrlResource>();
            var joinColumnDataTypes = DynamicConverter.PropertyTypeDictionary<ContentSearchData>();
            // When a name appears in both, the UrlResource type stays, because AddColumnsTypes
            // only adds keys that are missing.
            AddColumnsTypes(columnDataTypes, joinColumnDataTypes);

            var predicateBuilder = new PredicateBuilder();
            // The Sql and Parameters of this result are what AddWhere and the Dapper parameters
            // use later.
            var predicateBuilderResults = PredicateBuilder.Build(_settings.Predicates, columnDataTypes, null, null);

            if (_settings.Rule != null)
            {
                // The joining AND is appended only when the predicates produced SQL, so a rule
                // tree on its own does not start with a dangling AND. The result is then handed to
                // BuildRules.
                if (predicateBuilderResults.Sql.Length > 0)
                {
                    predicateBuilderResults.Sql += " AND ";
                }

                // This runs before BuildRules so that boolean rules meaning false or unset already
                // carry the rewritten operator when their SQL is generated.
                UpdateBooleanRulesWithNo(_settings.Rule);
                predicateBuilderResults = PredicateBuilder.BuildRules(_settings.Rule, predicateBuilderResults);
            }

            // Any predicate on the exact field name u.Url makes LIKE case-sensitive for both
            // queries; SQLite's LIKE otherwise ignores ASCII case.
            var needCaseSensitive = false;
            foreach (var predicate in _settings.Predicates)
            {
                if (!predicate.Field.AsSpan().Equals("u.Url".AsSpan(), StringComparison.Ordinal))
                {
                    continue;
                }

                needCaseSensitive = true;
                break;
            }

            sqlCount = ObjectPools.StringBuilderPool.Get();

            if (needCaseSensitive)
            {
                sqlCount.AppendLine("PRAGMA case_sensitive_like = true;");
            }

            // The count query gets a join only when there is filter SQL, because AddJoin skips the
            // joins once a non-null result without SQL is passed in. The data query always passes
            // null, so it always gets its joins.
            sqlCount.Append("SELECT COUNT(0) ");
            AddJoin(sqlCount, predicateBuilderResults);
            AddWhere(sqlCount, predicateBuilderResults);

            if (needCaseSensitive)
            {
                sqlCount.AppendLine("; PRAGMA case_sensitive_like = false;");
            }

            sql = ObjectPools.StringBuilderPool.Get();

            if (needCaseSensitive)
            {
                sql.AppendLine("PRAGMA case_sensitive_like = true;");
            }

            sql.AppendLine("SELECT ");

            selectSql = ObjectPools.StringBuilderPool.Get();

            // RowNumber starts as 0 in every row. When paging is on it is filled in after
            // conversion, so it counts across pages rather than within one page.
            selectSql.Append(" 0 as RowNumber,");

            var columns = _settings.Columns;
            var columnsCount = columns.Count;

            for (var i = 0; i < columnsCount; i++)
            {
                var explorerColumn = columns[i];
                var columnPropertySpan = explorerColumn.PropertyName.AsSpan();

                // cedN columns are skipped here because AddSelect emits them itself, with
                // header-text aliases and the subquery fallback past MaxSqliteJoins.
                if (columnPropertySpan.StartsWith("ced".AsSpan(), StringComparison.Ordinal))
                {
                    continue;
                }

                // A name without a dot, such as Url, becomes u.Url so it refers to UrlResource
                // even with the extraction tables joined. Dotted names are used as given.
                if (columnPropertySpan.IndexOf('.') == -1)
                {
                    selectSql.Append("u.");
                }

                selectSql.Append(explorerColumn.PropertyName);
                selectSql.Append(',');
            }

            AddSelect(selectSql);

            // Every column above, including those from AddSelect, ends with a comma, and the last
            // one must not reach the FROM clause.
            selectSql.TrimComma();
            sql.Append(selectSql);

            AddJoin(sql);
            AddWhere(sql, predicateBuilderResults);
            sql.Append(' ');

            // Sort entries apply in list order. An entry is used only if its field equals a
            // selected column's PropertyName exactly; any other entry is skipped silently. With no
            // selected columns nothing matches, so auto-column reports get no ORDER BY.
            if (_settings.Sort.HasItems())
            {
                sortSql = ObjectPools.StringBuilderPool.Get();
                var sorts = _settings.Sort;
                var sortsCount = sorts.Count;

                for (var sortIndex = 0; sortIndex < sortsCount; sortIndex++)
                {
                    var sort = sorts[sortIndex];
                    var sortFieldSpan = sort.Field.AsSpan();
                    var match = false;

                    for (var colIndex = 0; colIndex < columnsCount; colIndex++)
                    {
                        if (!columns[colIndex].PropertyName
                                .AsSpan()
                                .Equals(sortFieldSpan, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        match = true;
                        break;
                    }

                    if (!match)
                    {
                        continue;
                    }

                    if (sortFieldSpan.IndexOf('.') > -1)
                    {
                        // For a cedN field the summaries are walked again to find which extraction
                        // owns that number, counting as AddJoin does. Example: with summaries of
                        // 1, 3 and 1 columns, ced1 is the first, ced2 to ced4 the second and ced5
                        // the third.
                        if (sortFieldSpan.StartsWith("ced".AsSpan(), StringComparison.Ordinal))
                        {
                            // If no summary owns the name, sqlJoinId ends as the total number of
                            // extraction values.
                            var sqlJoinId = 0;

                            ExtractedContentSummary? foundExtraction = null;

                            for (int summaryIndex = _extractedContentSummaries.Count, i = 0; i < summaryIndex; i++)
                            {
                                var extractedContentSummary = _extractedContentSummaries[i];

                                if (extractedContentSummary.Columns == 1)
                                {
                                    sqlJoinId += 1;

                                    if (!$"ced{sqlJoinId}.value"
                                            .AsSpan()
                                            .Equals(sortFieldSpan, StringComparison.Ordinal))
                                    {
                                        continue;
                                    }

                                    foundExtraction = extractedContentSummary;
                                    break;
                                }

                                // A summary whose Columns is zero or less takes no cedN number and
                                // is passed over.
                                if (extractedContentSummary.Columns <= 1)
                                {
                                    continue;
                                }

                                for (var col = 0; col < extractedContentSummary.Columns; col++)
                                {
                                    sqlJoinId += 1;

                                    if (!$"ced{sqlJoinId}.value"
                                            .AsSpan()
                                            .Equals(sortFieldSpan, StringComparison.Ordinal))
                                    {
                                        continue;
                                    }

                                    foundExtraction = extractedContentSummary;
                                    break;
                                }

                                // The inner break only leaves the column loop, so this check stops
                                // the summary walk once the owner is found.
                                if (foundExtraction != null)
                                {
                                    break;
                                }
                            }

                            // The sort entry is dropped when its positional number is above
                            // MaxSqliteJoins, for example ced70. It is also dropped when no
                            // summary owns the name and there are more than 63 values in all.
                            if (sqlJoinId > MaxSqliteJoins)
                            {
                                continue;
                            }

                            // An unmatched cedN name, with 63 or fewer values in total, is sorted
                            // on as written.
                            if (foundExtraction == null)
                            {
                                sortSql.Append(sort.Field);
                            }
                            else
                            {
                                // Numeric formats and count-like operations are cast to real so
                                // that "10" sorts after "9" instead of before it as text would.
                                // Other extractions sort as text.
                                switch (foundExtraction.Format)
                                {
                                    case ContentExtractionFormat.Number:
                                    case ContentExtractionFormat.Decimal:
                                        sortSql.Append($"cast({sort.Field} as real)");
                                        break;
                                    default:
                                        if (foundExtraction.Operation is
                                            ContentExtractionOperation.Count or
                                            ContentExtractionOperation.WordCount or
                                            ContentExtractionOperation.Check or
                                            ContentExtractionOperation.Length)
                                        {
                                            sortSql.Append($"cast({sort.Field} as real)");
                                        }
                                        else
                                        {
                                            sortSql.Append($"cast({sort.Field} as text)");
                                        }

                                        break;
                                }
                            }
                        }
                        else
                        {
                            // A table-qualified name outside the ced prefix is used exactly as
                            // given.
                            sortSql.Append(sort.Field);
                        }
                    }
                    else
                    {
                        // Undotted sort fields get the same u. prefix as in the select list, so
                        // they name the UrlResource column.
                        sortSql.Append("u.").Append(sort.Field);
                    }

                    // Any operator other than Asc sorts descending.
                    sortSql.Append(sort.Operator == SortOperator.Asc ? " ASC," : " DESC,");
                }

                // Every entry may have been skipped, in which case no ORDER BY is written.
                if (sortSql.Length > 0)
                {
                    sql.Append(" ORDER BY ");
                    sortSql.TrimComma();
                    sql.Append(sortSql);
                }
            }

            // The offset is kept so that the returned rows can be numbered after the query runs.
            var offset = 0;

            if (_pageSize > 0)
            {
                sql.Append(" LIMIT ");
                sql.Append(_pageSize);

                // Example: page 3 with size 50 gives offset 100, so the SQL ends with LIMIT 50
                // OFFSET 100. Page 0 or 1 gives no OFFSET.
                if (_pageNumber > 1)
                {
                    offset = (_pageNumber - 1) * _pageSize;
                }

                if (offset > 0)
                {
                    sql.Append(" OFFSET ");
                    sql.Append(offset);
                }
            }

            if (needCaseSensitive)
            {
                sql.AppendLine("; PRAGMA case_sensitive_like = false;");
            }

            // One parameter set, built from the predicate parameters, serves both the count query
            // and the data query, since both use the same WHERE text.
            var parameters = new DynamicParameters(predicateBuilderResults.Parameters);

            // The count covers all matching rows before LIMIT. It runs first so that an empty
            // result can skip the data query.
            var totalRows = connection.ExecuteScalar<int>(sqlCount.ToString(), parameters);

            // Column names come straight from the settings, cedN names included, and are returned
            // as Columns. With auto columns this list is empty.
            var columnNames = columns.Select(c => c.PropertyName).ToList();

            var types = new List<Type>
            {
                typeof(UrlResource)
            };

            // cId numbers extraction values the same way AddJoin and AddSelect do, counting
            // unselected values too, so the cedN names line up.
            var cId = 0;

            // Headers start from HeaderNames over the selected names, with UrlResource as the
            // type. Extraction headers are appended after them in the same cedN order in which
            // AddSelect emits its aliases.
            var headers = DataBuilder.HeaderNames(columnNames, types.ToArray());

            // With no selected columns every extraction value gets a header; otherwise only values
            // whose cedN name is selected get one. Multi-value extractions are numbered from 1, so
            // a three-value extraction headed Price gives Price 1, Price 2 and Price 3.
            var autoColumns = !_settings.Columns.HasItems();

            for (int i = 0, summaryCount = _extractedContentSummaries.Count; i < summaryCount; i++)
            {
                var extractedContentSummary = _extractedContentSummaries[i];

                if (extractedContentSummary.Columns == 1)
                {
                    cId += 1;

                    if (autoColumns)
                    {
                        headers.Add(extractedContentSummary.ColumnHeader);
                    }
                    else
                    {
                        var columnValue = $"ced{cId}.value";

                        for (var jn = 0; jn < columnsCount; jn++)
                        {
                            if (!columns[jn].PropertyName
                                    .AsSpan()
                                    .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                            {
                                continue;
                            }

                            headers.Add(extractedContentSummary.ColumnHeader);
                            break;
                        }
                    }
                }
                else if (extractedContentSummary.Columns > 1)
                {
                    for (var i2 = 0; i2 < extractedContentSummary.Columns; i2++)
                    {
                        cId += 1;

                        if (autoColumns)
                        {
                            headers.Add($"{extractedContentSummary.ColumnHeader} {i2 + 1}");
                        }
                        else
                        {
                            var columnValue = $"ced{cId}.value";

                            for (var jn = 0; jn < columnsCount; jn++)
                            {
                                if (!columns[jn].PropertyName
                                        .AsSpan()
                                        .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                headers.Add($"{extractedContentSummary.ColumnHeader} {i2 + 1}");
                                break;
                            }
                        }
                    }
                }
            }

            // A zero count returns before the data query runs. Items is null here rather than an
            // empty list, while Columns and Headers are still filled.
            if (totalRows == 0)
            {
                return new()
                {
                    Items = null,
                    Total = totalRows,
                    Columns = columnNames,
                    Headers = headers
                };
            }

            var resultsSql = sql.ToString();

            // Dapper returns dynamic rows whose property names follow the SELECT aliases,
            // including the header-text aliases from AddSelect.
            var rows = connection.Query(resultsSql, parameters).AsList();
            var data = DynamicConverter.ConvertList(rows, columnDataTypes);

            // Row numbers are set only when paging is on. For example, offset 100 gives 101, 102
            // and so on in result order. Without paging every row keeps the 0 from the SELECT.
            if (_pageSize > 0 && data != null!)
            {
                var rowNumber = offset + 1;

                foreach (var item in data)
                {
                    ((dynamic)item).RowNumber = rowNumber;
                    rowNumber++;
                }
            }

            return new()
            {
                Items = data,
                Total = totalRows,
                Columns = columnNames,
                Headers = headers
            };
        }
        catch (Exception ex)
        {
            // Any failure, from SQL building through execution, ends here, and its message is
            // reported in the result instead of being thrown.
            var errorMessage = ex.Message;

            // When the message contains the first phrase, that phrase is replaced with the second
            // wording before the message is returned.
            if (errorMessage.AsSpan().Contains(
                    "Query logic failed error or corrupt".AsSpan(),
                    StringComparison.Ordinal))
            {
                errorMessage = errorMessage.Replace(
                    "Query logic failed error or corrupt",
                    "SQL logic error or missing database");
            }

            // The error result has an empty Items list and Total 0, and leaves Headers and Columns
            // unset.
            return new()
            {
                Error = errorMessage,
                Items = new List<object>(),
                Total = 0
            };
        }
        finally
        {
            // Each builder is returned only if it was taken, since a failure can happen before the
            // later Get calls.
            if (sqlCount != null)
            {
                ObjectPools.Return(sqlCount);
            }

            if (sql != null)
            {
                ObjectPools.Return(sql);
            }

            if (selectSql != null)
            {
                ObjectPools.Return(selectSql);
            }

            if (sortSql != null)
            {
                ObjectPools.Return(sortSql);
            }

            if (rowNumberSql != null)
            {
                ObjectPools.Return(rowNumberSql);
            }
        }
    }

    /// <summary>
    /// Always writes the FROM clause. Then, for each extraction value, it adds a LEFT OUTER JOIN
    /// aliased cedN when auto columns are on or when cedN.value is selected. Left joins keep pages
    /// that lack a value, leaving that value NULL.
    /// </summary>
    private void AddJoin(StringBuilder sql, PredicateBuilderResult? predicateBuilderResults = null)
    {
        sql.Append(" FROM UrlResource u ");

        var autoColumns = !_settings.Columns.HasItems();

        var columns = _settings.Columns;
        var columnsCount = columns.Count;

        // The count query passes in the predicate results. Joins are added only when those results
        // carry filter SQL, and a null argument always gets its joins.
        if (predicateBuilderResults == null || predicateBuilderResults.Sql.Length > 0)
        {
            // cTotal is the positional cedN number and rises for every value. sqlJoins counts only
            // the joins actually written, and the walk stops when it reaches MaxSqliteJoins.
            var cTotal = 0;
            var sqlJoins = 0;

            for (int i = 0, summaryCount = _extractedContentSummaries.Count; i < summaryCount; i++)
            {
                var extractedContentSummary = _extractedContentSummaries[i];

                if (extractedContentSummary.Columns == 1)
                {
                    cTotal += 1;

                    var join = autoColumns;

                    if (!join)
                    {
                        var columnValue = $"ced{cTotal}.value";

                        for (var jn = 0; jn < columnsCount; jn++)
                        {
                            if (!columns[jn].PropertyName
                                    .AsSpan()
                                    .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                            {
                                continue;
                            }

                            join = true;
                            break;
                        }
                    }

                    if (join)
                    {
                        // A single-value extraction joins directly on the page hash and the
                        // summary's KeyHash.
                        sql.Append(CultureInfo.InvariantCulture, $" LEFT OUTER JOIN ContentExtractionData ced{cTotal} on u.urlHash = ced{cTotal}.urlHash and ced{cTotal}.KeyHash = {extractedContentSummary.KeyHash} ");

                        sqlJoins++;
                    }
                }
                else if (extractedContentSummary.Columns > 1)
                {
                    for (var i2 = 0; i2 < extractedContentSummary.Columns; i2++)
                    {
                        cTotal += 1;

                        var join = autoColumns;

                        if (!join)
                        {
                            var columnValue = $"ced{cTotal}.value";

                            for (var jn = 0; jn < columnsCount; jn++)
                            {
                                if (!columns[jn].PropertyName
                                        .AsSpan()
                                        .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                join = true;
                                break;
                            }
                        }

                        if (join)
                        {
                            // For a multi-value extraction, each cedN picks one row of that page
                            // and key. LIMIT i2, 1 skips i2 rows, so the second value (i2 = 1)
                            // uses LIMIT 1, 1.
                            sql.Append(CultureInfo.InvariantCulture, $" LEFT OUTER JOIN ContentExtractionData ced{cTotal} on ced{cTotal}.Id IN (SELECT Id FROM ContentExtractionData WHERE UrlHash = u.urlHash AND KeyHash = {extractedContentSummary.KeyHash} LIMIT {i2}, 1)");

                            sqlJoins++;
                        }

                        // Stopping at the cap, both inside this loop and again after each summary,
                        // keeps the join count at 63 or fewer. Values after that get no join here.
                        if (sqlJoins == MaxSqliteJoins)
                        {
                            break;
                        }
                    }
                }

                if (sqlJoins == MaxSqliteJoins)
                {
                    break;
                }
            }
        }
    }

    private static void AddWhere(StringBuilder sql, PredicateBuilderResult predicateBuilderResults)
    {
        // The base filter is always applied. The predicate SQL is added only when it has text.
        sql.Append("WHERE (UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1) ");

        if (string.IsNullOrEmpty(predicateBuilderResults.Sql))
        {
            return;
        }

        sql.Append(" AND ");
        sql.Append(predicateBuilderResults.Sql);
    }

    /// <summary>
    /// Builds an OR chain of "cedN.value IS NOT NULL" tests for the values that would be joined,
    /// using the same numbering and 63-join cap as AddJoin. The chain is appended with no leading
    /// AND or parentheses, and nothing is appended when there are no such values.
    /// </summary>
    private void AddExtractionsWhere(StringBuilder sql)
    {
        var sqlAppendFilter = ObjectPools.StringBuilderPool.Get();

        try
        {
            var cTotal = 0;
            var sqlJoins = 0;

            var autoColumns = !_settings.Columns.HasItems();

            var columns = _settings.Columns;
            var columnsCount = columns.Count;

            for (int i = 0, summaryCount = _extractedContentSummaries.Count; i < summaryCount; i++)
            {
                var extractedContentSummary = _extractedContentSummaries[i];

                if (extractedContentSummary.Columns == 1)
                {
                    cTotal += 1;

                    // With auto columns every value counts; otherwise only a selected cedN name
                    // does, matching the choice AddJoin makes.
                    if (autoColumns)
                    {
                        sqlJoins++;

                        sqlAppendFilter.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value IS NOT NULL OR");
                    }
                    else
                    {
                        var columnValue = $"ced{cTotal}.value";

                        for (var jn = 0; jn < columnsCount; jn++)
                        {
                            if (!columns[jn].PropertyName
                                    .AsSpan()
                                    .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                            {
                                continue;
                            }

                            sqlJoins++;

                            sqlAppendFilter.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value IS NOT NULL OR");
                            break;
                        }
                    }
                }
                else if (extractedContentSummary.Columns > 1)
                {
                    for (var i2 = 0; i2 < extractedContentSummary.Columns; i2++)
                    {
                        cTotal += 1;

                        if (autoColumns)
                        {
                            sqlJoins++;

                            sqlAppendFilter.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value IS NOT NULL OR");
                        }
                        else
                        {
                            var columnValue = $"ced{cTotal}.value";

                            for (var jn = 0; jn < columnsCount; jn++)
                            {
                                if (!columns[jn].PropertyName
                                        .AsSpan()
                                        .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                                {
                                    continue;
                                }

                                sqlJoins++;

                                sqlAppendFilter.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value IS NOT NULL OR");
                                break;
                            }
                        }

                        if (sqlJoins == MaxSqliteJoins)
                        {
                            break;
                        }
                    }
                }

                if (sqlJoins == MaxSqliteJoins)
                {
                    break;
                }
            }

            // Each test ends with " OR", so the last two characters are cut. For ced1 and ced2 the
            // result is " ced1.value IS NOT NULL OR ced2.value IS NOT NULL".
            if (sqlAppendFilter.Length >= 2 &&
                sqlAppendFilter[sqlAppendFilter.Length - 2] == 'O' &&
                sqlAppendFilter[sqlAppendFilter.Length - 1] == 'R')
            {
                sqlAppendFilter.Remove(sqlAppendFilter.Length - 2, 2);
            }

            sql.Append(sqlAppendFilter);
        }
        finally
        {
            // The pooled builder goes back even if appending fails. Its text has already been
            // copied into sql.
            ObjectPools.Return(sqlAppendFilter);
        }
    }

    /// <summary>
    /// Appends one aliased expression per shown extraction value, each ending with a comma for
    /// PredicateQuery to trim. The first 63 use the cedN joins that AddJoin writes, and later ones
    /// use a correlated subquery. Aliases are the header text, with a position suffix for
    /// multi-value extractions.
    /// </summary>
    private void AddSelect(StringBuilder sql)
    {
        var cTotal = 0;
        var sqlJoins = 0;

        var autoColumns = !_settings.Columns.HasItems();

        var columns = _settings.Columns;
        var columnsCount = columns.Count;

        for (int i = 0, summaryCount = _extractedContentSummaries.Count; i < summaryCount; i++)
        {
            var extractedContentSummary = _extractedContentSummaries[i];

            if (extractedContentSummary.Columns == 1)
            {
                cTotal += 1;

                if (autoColumns)
                {
                    // Single quotes are doubled so that a header such as Author's Note stays
                    // inside the quoted alias.
                    var columnName = extractedContentSummary.ColumnHeader.Replace("'", "''");

                    if (sqlJoins < MaxSqliteJoins)
                    {
                        sqlJoins += 1;

                        sql.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value as '{columnName}',");
                    }
                    else
                    {
                        // Past the cap, the single value is read by a subquery, where LIMIT 1
                        // takes one row for the page and key.
                        sql.Append(CultureInfo.InvariantCulture, $" (SELECT Value FROM ContentExtractionData WHERE UrlHash = u.urlHash AND KeyHash = {extractedContentSummary.KeyHash} LIMIT 1) as '{columnName}',");
                    }
                }
                else
                {
                    // Only a selected cedN name gets a select entry. AddJoin makes the same choice
                    // for the same number, so the first 63 entries line up with the joins it
                    // wrote.
                    var columnValue = $"ced{cTotal}.value";

                    for (var jn = 0; jn < columnsCount; jn++)
                    {
                        if (!columns[jn].PropertyName
                                .AsSpan()
                                .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                        {
                            continue;
                        }

                        var columnName = extractedContentSummary.ColumnHeader.Replace("'", "''");

                        if (sqlJoins < MaxSqliteJoins)
                        {
                            sqlJoins += 1;

                            sql.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value as '{columnName}',");
                        }
                        else
                        {
                            sql.Append(CultureInfo.InvariantCulture, $" (SELECT Value FROM ContentExtractionData WHERE UrlHash = u.urlHash AND KeyHash = {extractedContentSummary.KeyHash} LIMIT 1) as '{columnName}',");
                        }
                        break;
                    }
                }
            }
            else if (extractedContentSummary.Columns > 1)
            {
                for (var i2 = 0; i2 < extractedContentSummary.Columns; i2++)
                {
                    cTotal += 1;

                    if (autoColumns)
                    {
                        var columnName = extractedContentSummary.ColumnHeader.Replace("'", "''");

                        if (sqlJoins < MaxSqliteJoins)
                        {
                            sqlJoins += 1;

                            sql.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value as '{columnName} {i2 + 1}',");
                        }
                        else
                        {
                            // The subquery form keeps the multi-value offset. For example, the
                            // third value (i2 = 2) uses LIMIT 2, 1 and is aliased with suffix 3.
                            sql.Append(CultureInfo.InvariantCulture, $" (SELECT Value FROM ContentExtractionData WHERE UrlHash = u.urlHash AND KeyHash = {extractedContentSummary.KeyHash} LIMIT {i2}, 1) as '{columnName} {i2 + 1}',");
                        }
                    }
                    else
                    {
                        var columnValue = $"ced{cTotal}.value";

                        for (var jn = 0; jn < columnsCount; jn++)
                        {
                            if (!columns[jn].PropertyName
                                    .AsSpan()
                                    .Equals(columnValue.AsSpan(), StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var columnName = extractedContentSummary.ColumnHeader.Replace("'", "''");

                            if (sqlJoins < MaxSqliteJoins)
                            {
                                sqlJoins += 1;

                                sql.Append(CultureInfo.InvariantCulture, $" ced{cTotal}.value as '{columnName} {i2 + 1}',");
                            }
                            else
                            {
                                sql.Append(CultureInfo.InvariantCulture, $" (SELECT Value FROM ContentExtractionData WHERE UrlHash = u.urlHash AND KeyHash = {extractedContentSummary.KeyHash} LIMIT {i2}, 1) as '{columnName} {i2 + 1}',");
                            }
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies into the first map only the entries it lacks, so existing keys keep their type. A
    /// null second map leaves the first map unchanged.
    /// </summary>
    private static void AddColumnsTypes(
        IDictionary<string, Type> columnDataTypes,
        IDictionary<string, Type> joinColumnDataTypes)
    {
        if (joinColumnDataTypes == null)
        {
            return;
        }

        foreach (var item in joinColumnDataTypes)
        {
            var (predicateKey, predicateValue) = item;
            columnDataTypes.TryAdd(predicateKey, predicateValue);
        }
    }
}

/// <summary>
/// Total is the match count before paging. Items is null when nothing matched and an empty list on
/// error, and Error is set only on failure.
/// </summary>
public sealed class ContentExtractionQueryResults
{
    public int Total { get; set; }
    public string Error { get; set; }
    public IEnumerable<object> Items { get; set; }
    public IEnumerable<string> Headers { get; set; }
    public IEnumerable<string> Columns { get; set; }
    public ContentExtractionQuerySettings Settings { get; set; }
}
