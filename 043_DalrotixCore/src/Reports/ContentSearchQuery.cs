/*
 * Builds and runs two SQLite queries over crawled URL resources that have content search data: one
 * counts the matching rows, and one returns a page of the chosen columns. Execute initialises the
 * settings and hands off to PredicateQuery. PredicateQuery combines the predicate filter with an
 * optional rule tree and builds both statements on the same FROM/JOIN and WHERE text from AddJoin.
 * AddSelect adds one count column per search term, read from its own ContentSearchData alias.
 * Failures are returned in the result's Error field, not thrown, and pooled StringBuilders are
 * handed back in finally.
 */
using Dapper;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using ZLinq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Text;
using System.Linq;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using System.Web;
using Rule = Dalrotix.Core.QueryBuilder.QueryFilter.Rule;

namespace Dalrotix.Core.Reports;

public sealed class ContentSearchQuery : IDatabaseQuery<ContentSearchQueryResults>
{
    /// <summary>
    /// AddJoin, AddSelect and the header loop each stop after this many matching search-term
    /// columns, so with the UrlResource alias u a statement joins at most 64 tables, which is
    /// SQLite's join limit.
    /// </summary>
    private const int MaxSqliteJoins = 63;
    
    private readonly Core.WebsiteAuditor.WebsiteAuditCrawl _websiteAuditCrawl;
    
    /// <summary>
    /// Terms are matched to columns two ways: by "csd" + JoinAlias() + ".Count" against
    /// PropertyName for joins and selects, and by HTML-encoded Name against DisplayName for
    /// headers.
    /// </summary>
    private readonly List<ContentSearchItem> _searchTerms;
    
    private readonly ContentSearchQuerySettings _settings;
    /// <summary>
    /// A page number of 0 or 1 both give the first page, and a page size of 0 or less drops LIMIT
    /// and OFFSET, so every matching row is returned.
    /// </summary>
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public ContentSearchQuery(
        Core.WebsiteAuditor.WebsiteAuditCrawl websiteAuditCrawl,
        List<ContentSearchItem> searchTerms,
        ContentSearchQuerySettings settings,
        int pageNumber = 0,
        int pageSize = 50)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
        _searchTerms = searchTerms;
        _settings = settings;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public ContentSearchQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The settings are initialised here, before PredicateQuery reads their Predicates, Rule
        // and Columns.
        _settings.Init();

        return PredicateQuery(connection);
    }

    /// <summary>
    /// Rewrites the rule tree in place and depth-first, so boolean rules inside groups at any depth
    /// are reached. For example, a boolean rule with value null, "" or "0" gets operator "Not Set
    /// or False", while value "1" keeps its operator.
    /// </summary>
    private static void UpdateBooleanRulesWithNo(Rule filterRule)
    {
        if (filterRule.Rules == null || filterRule.Rules.Count == 0)
        {
            return;
        }

        var rules = filterRule.Rules;
        var rulesCount = rules.Count;
        for (var i = 0; i < rulesCount; i++)
        {
            var rule = rules[i];
            // Recursively process nested rule groups (e.g. inside a sub-group inside an OR group)
            UpdateBooleanRulesWithNo(rule);
            if (!rule.Type.AsSpan().Equals("boolean".AsSpan(), StringComparison.Ordinal))
            {
                continue;
            }

            var value = rule.Value?.ToString();
            if (value.IsNullOrEmpty() || value.AsSpan().Equals("0".AsSpan(), StringComparison.Ordinal))
            {
                rule.Operator = "Not Set or False";
            }
        }
    }

    private ContentSearchQueryResults PredicateQuery(IDbConnection connection)
    {
        // These are declared outside the try so the finally block can return whichever ones were
        // taken from the pool, even if a later step throws.
        StringBuilder return_sql = null, total_sql = null, select = null;
        try
        {
            // Maps column names to CLR types, used both to build typed predicates and to convert
            // result rows. On a name clash, the UrlResource type wins, because AddColumnsTypes
            // uses TryAdd.
            var columnDataTypes = DynamicConverter.PropertyTypeDictionary<UrlResource>();
            AddColumnsTypes(columnDataTypes, DynamicConverter.PropertyTypeDictionary<ContentSearchData>());
            var build = new PredicateBuilder();
            var filter = PredicateBuilder.Build(_settings.Predicates, columnDataTypes);

            if (_settings.Rule != null)
            {
                // An AND is appended only when the predicates already produced SQL, so the rule
                // output built onto this same filter is joined to it and does not start with a
                // dangling AND.
                if (filter.Sql.Length > 0)
                {
                    filter.Sql += " AND ";
                }

                // Things that aren't set in the query builder UI at all, are set in the DB to 'false'. This makes '=false' rules non-functional.
                UpdateBooleanRulesWithNo(_settings.Rule);
                filter = PredicateBuilder.BuildRules(_settings.Rule, filter);
            }

            var caseSensitiveContains = false;
            var predicates = _settings.Predicates;
            foreach (var p in predicates)
            {
                if (p.Field.AsSpan().Equals("u.Url".AsSpan(), StringComparison.Ordinal))
                {
                    caseSensitiveContains = true;
                    break;
                }
            }

            // Search-count columns are recognised only by the "csd" prefix. When none are
            // selected, no joins or count columns are emitted at all.
            var containsCsdColumns = false; 
            var columns = _settings.Columns;
            var countColumns = columns.Count;
            foreach (var t in columns)
            {
                if (!t.PropertyName.AsSpan().StartsWith("csd".AsSpan(), StringComparison.Ordinal))
                {
                    continue;
                }

                containsCsdColumns = true; 
                break;
            }
            
            return_sql = ObjectPools.StringBuilderPool.Get();
            if (caseSensitiveContains)
            {
                return_sql.AppendLine(
                    $"PRAGMA case_sensitive_like = true;");
            }

            // The count statement shares AddJoin's FROM/JOIN text and the same WHERE clause, so
            // Total describes exactly the rows the page statement pages through.
            return_sql.Append("SELECT COUNT(0) ");
            AddJoin(return_sql, containsCsdColumns);

            
            // This keeps only URLs that have at least one ContentSearchData row, whatever the
            // per-term left joins find.
            return_sql.Append(" WHERE u.UrlHash IN (SELECT UrlHash FROM ContentSearchData) ");

            // The filter is appended only when filter SQL exists.
            if (filter.Sql.Length > 0)
            {
                return_sql.Append(" AND (");
                return_sql.Append(filter.Sql);
                return_sql.Append(") ");
            }


            if (caseSensitiveContains)
            {
                return_sql.AppendLine(
                    $"; PRAGMA case_sensitive_like = false;");
            }


            total_sql = ObjectPools.StringBuilderPool.Get();
            if (caseSensitiveContains)
            {
                total_sql.AppendLine(
                    $"PRAGMA case_sensitive_like = true;");
            }

            total_sql.AppendLine("SELECT ");
            select = ObjectPools.StringBuilderPool.Get();
            
            
            
            // This is a placeholder column. After conversion, the real numbers are written into it
            // when paging is on.
            select.Append(" 0 as RowNumber,");
            for (var i = 0; i < countColumns; i++)
            {
                var column = columns[i];
                var propertyName = column.PropertyName.AsSpan();
                if (propertyName.StartsWith("csd".AsSpan(), StringComparison.Ordinal))
                {
                    continue;
                }

                // Property names without a dot are qualified with the UrlResource alias. For
                // example, "StatusCode" becomes "u.StatusCode", while an already qualified
                // "x.Title" is left as it is.
                if (propertyName.IndexOf('.') == -1)
                {
                    select.Append("u.");
                }

                select.Append(column.PropertyName);
                select.Append(',');
            }

            AddSelect(select, containsCsdColumns);
            select.TrimComma();
            total_sql.Append(select);

            AddJoin(total_sql, containsCsdColumns);
            total_sql.Append(" WHERE u.UrlHash IN (SELECT UrlHash FROM ContentSearchData) ");

            if (filter.Sql.Length > 0)
            {
                total_sql.Append(" AND (");
                total_sql.Append(filter.Sql);
                total_sql.Append(") ");
            }

            total_sql.Append(' ');
            // Worked example: pageNumber 3 and pageSize 50 give offset (3-1)*50 = 100, which
            // produces "LIMIT 50 OFFSET 100". pageNumber 0 or 1 leaves the offset at 0, so no
            // OFFSET is written.
            var offset = 0;
            if (_pageSize > 0)
            {
                total_sql.Append(" LIMIT ");
                total_sql.Append(_pageSize);
                if (_pageNumber > 1)
                {
                    offset = (_pageNumber - 1) * _pageSize;
                }

                if (offset > 0)
                {
                    total_sql.Append(" OFFSET ");
                    total_sql.Append(offset);
                }
            }


            if (caseSensitiveContains)
            {
                total_sql.AppendLine(
                    $"; PRAGMA case_sensitive_like = false;");
            }

            // The same parameter set is bound to both statements, because both embed the same
            // filter SQL.
            var paras = new DynamicParameters(filter.Parameters);

            // Total counts the rows that match the same filter as the page query.
            var total = connection.ExecuteScalar<int>(return_sql.ToString(), paras);
            var columnNames = columns.Select(c => c.PropertyName).ToList();

            var types = new List<Type>();

            types.Add(typeof(UrlResource));
            var columnTypes = 0;
            // Headers start from the names HeaderNames derives for the columns. Each column whose
            // DisplayName equals a term's HTML-encoded Name then adds that term's DisplayName(),
            // and this stops after MaxSqliteJoins matches.
            var headersNames = DataBuilder.HeaderNames(columnNames, types.ToArray());
            var headerCustomColumn = 0;
            for (var t = 0; t < countColumns; t++)
            {
                var column = columns[t];
                var searchItem = _searchTerms.FirstOrDefault(c => string.Equals(HttpUtility.HtmlEncode(c.Name), column.DisplayName, StringComparison.Ordinal));
                if (searchItem == null)
                {
                    continue;
                }

                columnTypes++;
                headersNames.Add(searchItem.DisplayName());
                headerCustomColumn++;

                if (headerCustomColumn != MaxSqliteJoins)
                {
                    continue;
                }
                break;
            }
            // With no matches, the page statement is skipped and Items is null. The error path, by
            // contrast, returns an empty list.
            if (total == 0)
            {

                return new ContentSearchQueryResults
                {
                    Items = null,
                    Total = total,
                    Columns = columnNames,
                    Headers = headersNames
                };
            }

            var returnSql = total_sql.ToString();
            var c = DynamicConverter.ConvertList(connection.Query(returnSql, paras).AsList(), columnDataTypes);
            // Row numbers continue from the offset. For example, page 3 at size 50 numbers its
            // rows 101 to 150. Without paging, every row keeps the placeholder 0.
            if (_pageSize > 0 && c != null)
            {
                var row = offset + 1;
                var itemsCount = c.Count;
                for (var rowIndex = 0; rowIndex < itemsCount; rowIndex++)
                {
                    ((dynamic)c[rowIndex]).RowNumber = row;
                    row++;
                }
            }

            return new ContentSearchQueryResults
            {
                Items = c,
                Total = total,
                Columns = columnNames,
                Headers = headersNames,
            };
        }
        catch (Exception e)
        {
            // SQLite's error text is passed back to the caller, and this one phrase is reworded
            // before it is returned.
            var message = e.Message;
            if (message.Contains("Query logic failed error or corrupt"))
            {
                message = message.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");
            }

            return new ContentSearchQueryResults
            {
                Error = message,
                Items = new List<dynamic>(),
                Total = 0
            };
        }
        finally
        {
            if (return_sql != null)
            {
                ObjectPools.Return(return_sql);
            }

            if (total_sql != null)
            {
                ObjectPools.Return(total_sql);
            }
            if (select != null)
            {
                ObjectPools.Return(select);
            }
        }
    }
    /// <summary>
    /// Emits "csd&lt;alias&gt;.Count" for each selected csd column that matches a term, naming it
    /// after the term's Key with single quotes doubled, so a key such as it's becomes 'it''s'. The
    /// loop order and the cap match AddJoin, so every alias selected here has a join.
    /// </summary>
    private void AddSelect(StringBuilder sql, bool containsCsdColumns)
    {
        if (containsCsdColumns == false)
        {
            return;
        }

        var searchItemsView = 0;
        var columns = _settings.Columns;
        var countColumns = columns.Count;
        for (var i = 0; i < countColumns; i++)
        {
            var column = columns[i];
            if (!column.PropertyName.AsSpan().StartsWith("csd".AsSpan(), StringComparison.Ordinal))
            {
                continue;
            }

            var searchTerm = _searchTerms.FirstOrDefault(c => string.Equals("csd" + c.JoinAlias() + ".Count", column.PropertyName, StringComparison.Ordinal));
            if (searchTerm == null)
            {
                continue;
            }

            sql.Append($" csd{searchTerm.JoinAlias()}.Count as '{searchTerm.Key.Replace("'", "''")}',");
            searchItemsView++;
            if (searchItemsView != MaxSqliteJoins)
            {
                continue;
            }
            break;
        }
    }

    
    /// <summary>
    /// Always writes the FROM clause. Then, for each csd column that matches a term, it adds a LEFT
    /// OUTER JOIN on that term's KeyHash and the URL hash. Being a left join, a URL with no data
    /// for a term stays in the result with a null count.
    /// </summary>
    private void AddJoin(StringBuilder sql, bool containsCsdColumns)
    {
        sql.Append($" FROM UrlResource u ");
        if (containsCsdColumns == false)
        {
            return;
        }
        var searchItemsView = 0;
        var columns = _settings.Columns;
        var countColumns = columns.Count;
        for (var i = 0; i < countColumns; i++)
        {
            var column = columns[i];
            if (!column.PropertyName.AsSpan().StartsWith("csd".AsSpan(), StringComparison.Ordinal))
            {
                continue;
            }

            var searchTerm = _searchTerms.FirstOrDefault(c => string.Equals("csd" + c.JoinAlias() + ".Count", column.PropertyName, StringComparison.Ordinal));
            if (searchTerm == null)
            {
                continue;
            }

            // The invariant culture keeps the interpolated KeyHash as plain digits, whatever the
            // thread's culture.
            sql.Append(System.Globalization.CultureInfo.InvariantCulture,
                $" LEFT OUTER JOIN ContentSearchData csd{searchTerm.JoinAlias()} on csd{searchTerm.JoinAlias()}.KeyHash = {searchTerm.KeyHash} and u.urlHash = csd{searchTerm.JoinAlias()}.urlHash ");
            searchItemsView++;
            if (searchItemsView != MaxSqliteJoins)
            {
                continue;
            }
            break;
        }
    }


    /// <summary>
    /// Copies the join table's column types into the main map. Existing keys are kept, and a null
    /// second map adds nothing.
    /// </summary>
    private static void AddColumnsTypes(IDictionary<string, Type> columnDataTypes, IDictionary<string, Type> joinColumnDataTypes)
    {
        if (joinColumnDataTypes == null)
        {
            return;
        }

        foreach (var (field, type) in joinColumnDataTypes)
        {
            columnDataTypes.TryAdd(field, type);
        }
    }
}
