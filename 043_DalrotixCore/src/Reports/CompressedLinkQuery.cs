using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using Rule = Dalrotix.Core.QueryBuilder.QueryFilter.Rule;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports
{
    /// <summary>
    /// Holds only paging values and settings; every Execute call rebuilds both SQL statements from
    /// scratch.
    /// </summary>
    public sealed class CompressedLinkQuery : IDatabaseQuery<LinkQueryResults>
    {
        private readonly LinkQuerySettings _settings;
        /// <summary>
        /// Treated as one-based when computing OFFSET: 0 and 1 both produce the first page.
        /// </summary>
        private readonly int _pageNumber;
        /// <summary>
        /// A value of zero or less drops the LIMIT clause entirely and leaves every RowNumber at 0.
        /// </summary>
        private readonly int _pageSize;

        public CompressedLinkQuery(LinkQuerySettings settings, int pageNumber = 0, int pageSize = 50)
        {
            _settings = settings;
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public LinkQueryResults Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Init runs before PredicateQuery reads any predicate, rule or column from the
            // settings.
            _settings.Init();

            return PredicateQuery(connection);
        }

        /// <summary>
        /// Walks the rule tree depth first and checks only child rules, not the node passed in. A
        /// child of type boolean or LinkLocation whose value is null, empty or "0" gets the
        /// operator "Not Set or False". The value is compared through ToString, so an integer 0 and
        /// the string "0" both match, while "1" or "false" leave the operator alone.
        /// </summary>
        private static void UpdateBooleanRulesWithNo(Rule? filterRule)
        {
            // A node without children ends this branch of the recursion.
            if (filterRule.Rules == null || filterRule.Rules.Count == 0)
            {
                return;
            }

            var rules = filterRule.Rules;
            for (var i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // Recursing before the type check means grouped rules are rewritten at any depth.
                UpdateBooleanRulesWithNo(rule);

                var type = rule.Type.AsSpan();
                if (type.Equals("boolean".AsSpan(), StringComparison.Ordinal)
                    || type.Equals("LinkLocation".AsSpan(), StringComparison.Ordinal))
                {
                    var ruleValue = rule.Value?.ToString() ?? string.Empty;
                    if (ruleValue.IsNullOrEmpty() || ruleValue.AsSpan().Equals("0".AsSpan(), StringComparison.Ordinal))
                    {
                        rule.Operator = "Not Set or False";
                    }
                }
            }
        }

        private LinkQueryResults PredicateQuery(IDbConnection connection)
        {
            StringBuilder predicateQuerySb = null;
            StringBuilder dataQuerySb = null;
            StringBuilder columnBatchBuilder = null;
            StringBuilder sortBatchBuilder = null;
            try
            {
                // Maps Link property names to types, then adds UrlResource names that Link lacks,
                // so Link types win on a shared name. The same map types the predicate parameters
                // and later converts the result rows.
                var jsonColumns = DynamicConverter.PropertyTypeDictionary<Link>();
                var urlResourceColumns = DynamicConverter.PropertyTypeDictionary<UrlResource>();
                AddColumnsTypes(jsonColumns, urlResourceColumns);

                var settings = _settings;
                var predicates = settings.Predicates;
                var isCaseSensitive = false;
                var hasHashPredicate = false;
                var hasReferringUrlPredicate = false;
                object referringUrlValue = null;
                // A ReferringUrl or Href predicate with a value turns on case-sensitive LIKE, and
                // the last ReferringUrl value seen is kept. A hash predicate sets hasHashPredicate
                // even without a value.
                for (var i = 0; i < predicates.Count; i++)
                {
                    var field = predicates[i].Field.AsSpan();
                    if (field.Equals("l.ReferringUrl".AsSpan(), StringComparison.Ordinal) && predicates[i].Value != null)
                    {
                        isCaseSensitive = true;
                        hasReferringUrlPredicate = true;
                        referringUrlValue = predicates[i].Value;
                    }
                    else if (field.Equals("l.Href".AsSpan(), StringComparison.Ordinal) && predicates[i].Value != null)
                    {
                        isCaseSensitive = true;
                    }

                    if (field.Equals("l.HrefHash".AsSpan(), StringComparison.Ordinal)
                        || field.Equals("l.ParentUrlHash".AsSpan(), StringComparison.Ordinal))
                    {
                        hasHashPredicate = true;
                    }
                }

                // Hash predicates take precedence: with one present, the referring-URL join is
                // never used, whether the referring URL comes from a predicate or a rule.
                var ruleHasReferringUrl = !hasHashPredicate && settings.Rule != null && ContainsReferringUrlRule(settings.Rule);
                // For example, a predicate on l.ReferringUrl alone gives true, but adding a
                // predicate on l.HrefHash gives false.
                var needsUrlResourceLinkJoin = !hasHashPredicate && (hasReferringUrlPredicate || ruleHasReferringUrl);
                var useDistinctJoinTable = settings.Distinct && needsUrlResourceLinkJoin;

                if (needsUrlResourceLinkJoin && hasReferringUrlPredicate)
                {
                    var adjustedPredicates = new List<Predicate>();
                    for (var i = 0; i < predicates.Count; i++)
                    {
                        if (!predicates[i].Field.AsSpan().Equals("l.ReferringUrl".AsSpan(), StringComparison.Ordinal))
                        {
                            adjustedPredicates.Add(predicates[i]);
                        }
                    }

                    isCaseSensitive = false;
                    for (var i = 0; i < adjustedPredicates.Count; i++)
                    {
                        if (adjustedPredicates[i].Field.AsSpan().Equals("l.Href".AsSpan(), StringComparison.Ordinal) && adjustedPredicates[i].Value != null)
                        {
                            isCaseSensitive = true;
                            break;
                        }
                    }

                    predicates = adjustedPredicates;
                }

                // When the referring URL is from a rule, we are going to query the subquery, so we need to accommodate case sensitivity for the known value
                var builder = new PredicateBuilder();
                // Produces the SQL fragment and parameters from the remaining predicates; the
                // fragment can be empty.
                var queryParams = PredicateBuilder.Build(predicates, jsonColumns);

                if (settings.Rule != null)
                {
                    // The AND is added only when predicate SQL already exists, ahead of the rule
                    // SQL built on top of queryParams.
                    if (queryParams.Sql.Length > 0)
                    {
                        queryParams.Sql += " AND ";
                    }

                    // We need to update any boolean rules with the specific logic used elsewhere in Explorer and Reporting
                    UpdateBooleanRulesWithNo(settings.Rule);
                    queryParams = PredicateBuilder.BuildRules(settings.Rule, queryParams);

                    // Subquery replaces reference to UrlResource, so it hits the Url index (when UrlHashes mismatch)
                    if (needsUrlResourceLinkJoin && ruleHasReferringUrl)
                    {
                        // A plain text replacement over the whole fragment; the u alias it refers
                        // to is joined only when needsUrlResourceLinkJoin holds, which the
                        // condition checks.
                        queryParams.Sql = queryParams.Sql.Replace("l.ReferringUrl", "(SELECT Url FROM UrlResource WHERE UrlResource.UrlHash = u.ParentUrlHash LIMIT 1)");
                    }
                }

                // The trailing space in "l.Href " keeps l.HrefHash from matching: "l.HrefHash =
                // @p0" is untouched, while "l.Href LIKE @p1" is rewritten. This runs in every
                // query shape.
                if (queryParams.Sql.Length > 0)
                {
                    // Subquery replaces reference to l1.Href, so it hits the Url index (when UrlHashes mismatch)
                    queryParams.Sql = queryParams.Sql.Replace("l.Href ", "(SELECT Url FROM UrlResource WHERE UrlResource.UrlHash = l.HrefHash LIMIT 1) ");
                }

                // Each builder is assigned just before use, so finally returns only those actually
                // taken from the pool.
                predicateQuerySb = ObjectPools.StringBuilderPool.Get();
                if (isCaseSensitive)
                {
                    predicateQuerySb.AppendLine("PRAGMA case_sensitive_like = true;");
                }

                if (hasHashPredicate)
                {
                    // The hash shape joins l3 and l2, which can repeat a link, so rows are counted
                    // by a concatenation of hashes, the referring Href and the anchor text.
                    predicateQuerySb.Append("SELECT COUNT(DISTINCT l.HtmlNodeUrlTextHash || l.ParentUrlHash || l.HrefHash || l2.Href || l.AnchorText) ");
                }
                else if (settings.Distinct)
                {
                    // Distinct without the extra joins counts each HtmlNodeUrlTextHash once.
                    predicateQuerySb.Append("SELECT COUNT(DISTINCT l.HtmlNodeUrlTextHash) ");
                }
                else
                {
                    // Counts every joined row.
                    predicateQuerySb.Append("SELECT COUNT(0) ");
                }

                // These FROM branches map flags to joins exactly as AddJoin does, so the count and
                // data queries see the same tables. Whenever needsUrlResourceLinkJoin holds, the u
                // alias is present, as the u conditions below need.
                if (hasHashPredicate)
                {
                    predicateQuerySb.Append(" FROM Link l ");
                    predicateQuerySb.Append(" INNER JOIN UrlResourceLink l3 ON l3.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash ");
                    predicateQuerySb.Append(" INNER JOIN Link l2 ON l2.Hrefhash = l3.ParentUrlHash ");
                }
                else if (useDistinctJoinTable)
                {
                    predicateQuerySb.Append(" FROM Link l ");
                    predicateQuerySb.Append(" INNER JOIN UrlResourceLink u ON u.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash ");
                }
                else if (settings.Distinct)
                {
                    predicateQuerySb.Append(" FROM Link l ");
                }
                else
                {
                    predicateQuerySb.Append(" FROM Link l ");
                    // Needed to combat duplicate links where source url (www/non-www or http/https) causes two different HtmlNodeUrlTextHash values
                    predicateQuerySb.Append(" INNER JOIN UrlResourceLink u ON u.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash ");
                }

                // Excludes self-links and bookmark links; a NULL ContainsBookmark counts as not a
                // bookmark.
                predicateQuerySb.Append("WHERE l.HrefHash <> l.ParentUrlHash ");
                predicateQuerySb.Append("AND IFNULL(l.ContainsBookmark, 0) = 0 ");
                if (needsUrlResourceLinkJoin)
                {
                    predicateQuerySb.Append("AND u.HrefHash <> u.ParentUrlHash ");
                }

                if (needsUrlResourceLinkJoin && hasReferringUrlPredicate)
                {
                    // Resolves the referring URL to its hash through the first matching
                    // UrlResource row. With no match the subquery yields NULL, the equality fails,
                    // and no row qualifies.
                    predicateQuerySb.Append("AND u.ParentUrlHash = (SELECT UrlHash FROM UrlResource WHERE Url = @referringUrlValue LIMIT 1) ");
                }

                // Appended only when predicate SQL exists.
                if (queryParams.Sql.Length > 0)
                {
                    // The leading space keeps this separate from the preceding clause.
                    predicateQuerySb.Append(" AND ");
                    predicateQuerySb.Append(queryParams.Sql);
                }

                if (isCaseSensitive)
                {
                    predicateQuerySb.AppendLine("; PRAGMA case_sensitive_like = false;");
                }

                dataQuerySb = ObjectPools.StringBuilderPool.Get();
                if (isCaseSensitive)
                {
                    dataQuerySb.AppendLine("PRAGMA case_sensitive_like = true;");
                }

                dataQuerySb.AppendLine("SELECT ");
                if (hasHashPredicate)
                {
                    // Fixed column list for the hash shape, with the referring URL taken from
                    // l2.Href.
                    dataQuerySb.Append("DISTINCT 0 as RowNumber, l.HtmlNodeUrlTextHash, l.ParentUrlHash, l.HrefHash, l.Href, l.AnchorText, l2.Href as ReferringUrl, l.Location, l.CrawlStatus, l.IsNofollow,l.IsImage,l.IsJavaScript,l.IsInternal,l.IsMalformed,l.IsSponsored,l.IsUgc,l.CssPath ");
                }
                else if (!settings.Distinct)
                {
                    // Fixed list for non-distinct queries: ReferringUrl is looked up in Link by
                    // u.ParentUrlHash, and l.ReferringUrl is exposed as ParentUrl.
                    dataQuerySb.Append("0 as RowNumber,l.UrlId,l.ParentUrlId,u.ParentUrlHash,l.HrefHash,l.Href,l.AnchorText,(SELECT Href FROM Link WHERE LINK.HrefHash = u.ParentUrlHash LIMIT 1) as ReferringUrl,l.ReferringUrl as ParentUrl,l.Location,l.CrawlStatus,l.IsNofollow,l.IsImage,l.IsJavaScript,l.IsInternal,l.IsMalformed,l.IsSponsored,l.IsUgc,l.CssPath ");
                }
                else
                {
                    // Distinct queries select the configured columns in order, each checked by
                    // RequireColumnName; a rejected name throws and ends in the Error result. Bare
                    // names get "l.", qualified ones stay. For example, [Href, l.ReferringUrl]
                    // with the join table gives "0 as RowNumber,l.Href,(SELECT ...) as
                    // ReferringUrl".
                    columnBatchBuilder = ObjectPools.StringBuilderPool.Get();
                    columnBatchBuilder.Append(" 0 as RowNumber,");
                    var columns = settings.Columns;
                    for (int i = 0, count = columns.Count; i < count; i++)
                    {
                        var column = columns[i];
                        var columnName = RequireColumnName(column.PropertyName).AsSpan();
                        if (useDistinctJoinTable && columnName.Equals("l.ReferringUrl".AsSpan(), StringComparison.Ordinal))
                        {
                            columnBatchBuilder.Append("(SELECT Href FROM Link WHERE Link.HrefHash = u.ParentUrlHash LIMIT 1) as ReferringUrl");
                        }
                        else
                        {
                            if (columnName.IndexOf('.') == -1)
                            {
                                columnBatchBuilder.Append("l.");
                            }

                            columnBatchBuilder.Append(column.PropertyName);
                        }

                        columnBatchBuilder.Append(',');
                    }

                    columnBatchBuilder.TrimComma();
                    dataQuerySb.Append(columnBatchBuilder);
                }

                // useDistinctJoinTable is passed as AddJoin's needsUrlResourceLinkJoin parameter.
                AddJoin(dataQuerySb, hasHashPredicate, useDistinctJoinTable);

                dataQuerySb.Append("WHERE l.HrefHash <> l.ParentUrlHash ");
                dataQuerySb.Append("AND IFNULL(l.ContainsBookmark, 0) = 0 ");
                if (needsUrlResourceLinkJoin)
                {
                    dataQuerySb.Append("AND u.HrefHash <> u.ParentUrlHash ");
                }

                // Here the predicate SQL comes before the referring-URL condition, the reverse of
                // the count query; both are joined by AND.
                if (queryParams.Sql.Length > 0)
                {
                    dataQuerySb.Append("AND ");
                    dataQuerySb.Append(queryParams.Sql);
                }

                if (needsUrlResourceLinkJoin && hasReferringUrlPredicate)
                {
                    dataQuerySb.Append("AND u.ParentUrlHash = (SELECT UrlHash FROM UrlResource WHERE Url = @referringUrlValue LIMIT 1) ");
                }

                dataQuerySb.Append(' ');

                if (needsUrlResourceLinkJoin)
                {
                    // Collapses the UrlResourceLink join to one row per HtmlNodeUrlTextHash.
                    dataQuerySb.Append(" GROUP BY l.HtmlNodeUrlTextHash ");
                }

                // Sort fields are validated first. Qualified names are kept, bare names get "l.",
                // and in the hash shape a qualified field ending in ReferringUrl becomes
                // l2.ReferringUrl. For example, [AnchorText Asc, l.Href Desc] gives "ORDER BY
                // l.AnchorText ASC,l.Href DESC".
                if (_settings.AllowSorting && _settings.Sort.HasItems())
                {
                    dataQuerySb.Append(" ORDER BY ");
                    sortBatchBuilder = ObjectPools.StringBuilderPool.Get();
                    var sort = _settings.Sort;
                    for (int i = 0, count = sort.Count; i < count; i++)
                    {
                        var sortPredicate = sort[i];
                        var fieldSpan = RequireColumnName(sortPredicate.Field).AsSpan();
                        if (fieldSpan.IndexOf('.') > -1)
                        {
                            if (hasHashPredicate)
                            {
                                if (fieldSpan.EndsWith("ReferringUrl".AsSpan(), StringComparison.Ordinal))
                                {
                                    sortBatchBuilder.Append("l2.ReferringUrl");
                                }
                                else
                                {
                                    sortBatchBuilder.Append(sortPredicate.Field);
                                }
                            }
                            else
                            {
                                sortBatchBuilder.Append(sortPredicate.Field);
                            }
                        }
                        else
                        {
                            sortBatchBuilder.Append("l.").Append(sortPredicate.Field);
                        }

                        sortBatchBuilder.Append(sortPredicate.Operator == SortOperator.Asc ? " ASC," : " DESC,");
                    }

                    sortBatchBuilder.TrimComma();
                    dataQuerySb.Append(sortBatchBuilder);
                }

                // LIMIT
                var startNumber = 0;
                if (_pageSize > 0)
                {
                    dataQuerySb.Append(" LIMIT ");
                    dataQuerySb.Append(_pageSize);
                    if (_pageNumber > 1)
                    {
                        startNumber = (_pageNumber - 1) * _pageSize;
                    }

                    if (startNumber > 0)
                    {
                        dataQuerySb.Append(" OFFSET ");
                        dataQuerySb.Append(startNumber);
                    }
                }

                if (isCaseSensitive)
                {
                    dataQuerySb.AppendLine("; PRAGMA case_sensitive_like = false;");
                }

                // The referring URL parameter is added only in the case where the SQL above
                // references it.
                var queryParameters = new DynamicParameters(queryParams.Parameters);
                if (needsUrlResourceLinkJoin && hasReferringUrlPredicate && referringUrlValue != null)
                {
                    queryParameters.Add("@referringUrlValue", referringUrlValue);
                }

                // A non-zero TotalLinks from settings skips the count query and is returned as
                // given.
                var total = _settings.TotalLinks;
                if (total == 0)
                {
                    var predicateSql = predicateQuerySb.ToString();
                    total = connection.ExecuteScalar<int>(predicateSql, queryParameters);
                }

                // Columns and headers come from the settings columns in every shape, whatever the
                // SELECT list was.
                var dbColumns = _settings.Columns.Select(static c => c.PropertyName).ToList();
                var headerNames = DataBuilder.HeaderNames(dbColumns, [typeof(Link)], false);

                // Hack, to use language as used in compressed link reports
                if (headerNames.Count > 0)
                {
                    // IndexOf finds only the first "Parent URL", so just that header becomes
                    // "Linking URL".
                    var headerNameParentUrl = headerNames.IndexOf("Parent URL");
                    if (headerNameParentUrl > -1)
                    {
                        headerNames[headerNameParentUrl] = "Linking URL";
                    }
                }

                // An empty count skips the data query; Items is null here, unlike the empty list
                // on the error path.
                if (total == 0)
                {
                    return new LinkQueryResults
                    {
                        Items = null,
                        Total = total,
                        Columns = dbColumns,
                        Headers = headerNames
                    };
                }

                var dataSql = dataQuerySb.ToString();
                // Dapper returns dynamic rows, which are converted using the merged type map.
                var results = connection.Query(dataSql, queryParameters);
                var converted = DynamicConverter.ConvertList(results.AsList(), jsonColumns);

                // Replaces the 0 placeholder with absolute positions: page 3 of size 50 numbers
                // rows 101 to 150.
                if (_pageSize > 0 && converted != null)
                {
                    var rowNumber = startNumber + 1;
                    for (int i = 0, count = converted.Count; i < count; i++)
                    {
                        dynamic row = converted[i];
                        row.RowNumber = rowNumber;
                        rowNumber++;
                    }
                }

                return new LinkQueryResults
                {
                    Items = converted,
                    Total = total,
                    Columns = dbColumns,
                    Headers = headerNames
                };
            }
            catch (Exception ex)
            {
                // Any exception, from a rejected column name to a database error, becomes an Error
                // with empty Items and Total 0. One specific message wording is swapped for
                // another.
                var msg = ex.Message;
                if (msg.AsSpan().Contains("Query logic failed error or corrupt".AsSpan(), StringComparison.Ordinal))
                {
                    msg = msg.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");
                }

                return new LinkQueryResults
                {
                    Error = msg,
                    Items = [],
                    Total = 0
                };
            }
            finally
            {
                // Returns each pooled builder that was taken; a builder never reached stays null
                // and is skipped.
                if (predicateQuerySb != null)
                {
                    ObjectPools.Return(predicateQuerySb);
                }

                if (dataQuerySb != null)
                {
                    ObjectPools.Return(dataQuerySb);
                }

                if (columnBatchBuilder != null)
                {
                    ObjectPools.Return(columnBatchBuilder);
                }

                if (sortBatchBuilder != null)
                {
                    ObjectPools.Return(sortBatchBuilder);
                }
            }
        }


        /// <summary>
        /// Adds the FROM and join clauses for the data query, matching the count query's joins for
        /// the same flags.
        /// </summary>
        private void AddJoin(StringBuilder sql, bool hasHashPredicate, bool needsUrlResourceLinkJoin)
        {
            sql.Append(" FROM Link l ");
            if (hasHashPredicate)
            {
                sql.Append(" INNER JOIN UrlResourceLink l3 ON l3.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash ");
                sql.Append(" INNER JOIN Link l2 ON l2.Hrefhash = l3.ParentUrlHash ");
            }
            else if (needsUrlResourceLinkJoin)
            {
                // Join on UrlResourceLink when referring URL filtering is needed
                sql.Append(" INNER JOIN UrlResourceLink u ON u.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash ");
            }
            else if (!_settings.Distinct)
            {
                // Needed to combat duplicate links - must have join even when not distinct
                sql.Append(" INNER JOIN UrlResourceLink u ON u.HtmlNodeUrlTextHash = l.HtmlNodeUrlTextHash ");
            }
        }

        /// <summary>
        /// Accepts one or two dot-separated parts, each starting with an ASCII letter or underscore
        /// and continuing with letters, digits or underscores. "Href", "l.Href" and "_x1" pass;
        /// "a.b.c", "l.", "1col", "l.Href DESC" and null throw. The name is returned unchanged,
        /// because it is placed into the SQL text as is.
        /// </summary>
        private static string RequireColumnName(string name)
        {
            var parts = string.IsNullOrEmpty(name) ? [] : name.Split('.');
            if (parts.Length == 0 || parts.Length > 2
                || parts.Any(static p => p.Length == 0
                    || !(char.IsAsciiLetter(p[0]) || p[0] == '_')
                    || !p.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_')))
            {
                throw new ArgumentException($"Invalid column name: {name}");
            }

            return name;
        }

        /// <summary>
        /// Returns true on the first node, root included, whose Field ends with "ReferringUrl" in
        /// an ordinal, case-sensitive comparison and whose Value is not null.
        /// </summary>
        private static bool ContainsReferringUrlRule(Rule rule)
        {
            if (rule.Field != null && rule.Value != null && rule.Field.AsSpan().EndsWith("ReferringUrl".AsSpan(), StringComparison.Ordinal))
            {
                return true;
            }

            if (rule.Rules != null)
            {
                for (var i = 0; i < rule.Rules.Count; i++)
                {
                    if (ContainsReferringUrlRule(rule.Rules[i]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Copies join-table types into the main map without overwriting existing keys; a null join
        /// map does nothing.
        /// </summary>
        private static void AddColumnsTypes(IDictionary<string, Type> columnDataTypes, IDictionary<string, Type> joinColumnDataTypes)
        {
            if (joinColumnDataTypes != null)
            {
                foreach (var kvp in joinColumnDataTypes)
                {
                    if (!columnDataTypes.ContainsKey(kvp.Key))
                    {
                        columnDataTypes.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }
    }
}
