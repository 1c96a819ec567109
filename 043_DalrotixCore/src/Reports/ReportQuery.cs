using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.CSharp.RuntimeBinder;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Data.SqlParser;
using Dalrotix.Core.LostAndFound;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using SqliteParameter = Microsoft.Data.Sqlite.SqliteParameter;
using System.Text.RegularExpressions;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.Reports
{
	/// <summary>
	/// Provides a query for building the expanded data terminal grid
	/// </summary>
	public sealed class ReportQuery<T> : IDatabaseQueryWithAttach<ReportQueryResults>
	{
		private readonly ReportQuerySettings<T> _settings;
		private readonly long _websiteAuditCrawlId;
		private string _sql;
		private readonly ReportQueryType _reportQueryType;
		private readonly int _pageNumber;
		private readonly int _startId;
		private readonly int _endId;
		private readonly int _pageSize;
		private readonly bool _addExplorerDefaultColumns;
		private readonly bool _urlsOnly;
		private readonly bool _disableCount;
		private const int UnknownTotal = -1;

		/// <summary>
		/// This constructor will be used whenever there is a predicate,
		/// which includes searching/filtering.
		/// </summary>
		public ReportQuery(string tableName, ReportQuerySettings<T> settings, int pageNumber = 0, int pageSize = 50,
			bool addExplorerDefaultColumns = false, bool urlsOnly = false, bool disableCount = false)
		{
			_settings = settings;
			_pageNumber = pageNumber == 0 ? 1 : pageNumber;
			_pageSize = pageSize;
			_addExplorerDefaultColumns = addExplorerDefaultColumns;
			_urlsOnly = urlsOnly;
			_disableCount = disableCount;
		}

		/// <summary>
		/// This constructor will be used when paging through the grid in the Site Explorer.
		/// </summary>
		public ReportQuery(ReportQuerySettings<T> settings, int startId = 1, int endId = 50, bool addExplorerDefaultColumns = false, bool urlsOnly = false, bool disableCount = false)
		{
			_settings = settings;
			_startId = startId;
			_endId = endId;
			_addExplorerDefaultColumns = addExplorerDefaultColumns;
			_urlsOnly = urlsOnly;
			_disableCount = disableCount;
		}

		/// <summary>
		/// This constructor will be used when we pass in some SQL and offset/limit
		/// for e.g. log spammers in Reported Problems
		/// </summary>
		public ReportQuery(long websiteAuditCrawlId, string sql, ReportQueryType reportQueryType = ReportQueryType.All, int pageNumber = 0, int pageSize = 50,
			bool addExplorerDefaultColumns = false, bool disableCount = false)
		{
			_websiteAuditCrawlId = websiteAuditCrawlId;
			_sql = sql;
			_reportQueryType = reportQueryType;
			_pageNumber = pageNumber == 0 ? 1 : pageNumber;
			_pageSize = pageSize;
			_addExplorerDefaultColumns = addExplorerDefaultColumns;
			_disableCount = disableCount;
		}

		public ReportQueryResults Execute(IDbConnection connection)
		{
			if (_sql.IsNullOrEmpty())
			{
				_settings.Init();

				// when we pull in a code coverage data drill-down, which always uses an expansion hint id,
				// we need to attempt to expand any minified code coverage data
				// so that predicates work as expected, e.g. search query
				CodeCoverageDrillDown.ExpandMembers(_settings.HintId, _settings.Predicates, connection);
				
				return PredicateQuery(connection);
			}

			return SqlQuery(connection);
		}

		private ReportQueryResults PredicateQuery(IDbConnection connection)
		{
			StringBuilder countSql = null;
			StringBuilder sql = null;
			StringBuilder select = null;
			StringBuilder orderBy = null;

			var lostAndFound = new LostAndFoundContext(_settings);

			try
			{
				// A failed attach is thrown on to the catch below and returned as Error, rather
				// than running the report without its lost-and-found filter.
				lostAndFound.TryAttach(connection);

				// For correlated scalar subqueries, predicates that reference joined columns
				// must also operate in the correlated subquery context, otherwise queries fail due to alias scope.
				var useCorrelated = ShouldUseCorrelatedSubqueries(_settings.Join);

				// Extract join info for correlated subquery transformation (before building SQL)
				var (joinTableName, joinCondition) = _settings.Join.HasValue && useCorrelated
					? GetJoinedTableInfo(_settings.Join.Value)
					: (string.Empty, string.Empty);

				// Fixed-hint URLs set isQueryingMissing too, so they are read from the laf table
				// and typed as LostAndFoundUrl.
				var isQueryingMissing = lostAndFound.IsQueryingMissingUrls || lostAndFound.IsQueryingFixedHintUrls;

				var columnTypes = BuildColumnTypes(isQueryingMissing);

				// Build predicates FIRST to get parameters, then we'll rewrite SQL and reuse parameters
				var predicateBuilder = new PredicateBuilder();
				// Predicates are built before the attach changes are used, but TryAttach has
				// already run, so the columns and sort may have been replaced by the laf
				// projection.
				var (builderResult, hasUrlPredicate) = BuildPredicates(predicateBuilder, columnTypes);

				if (useCorrelated && _settings.Join.HasValue)
					builderResult.Sql = TransformPredicatesToCorrelatedSubqueries(builderResult.Sql, _settings.Join.Value, joinTableName, joinCondition);

				// Must run before BuildSelectFields and HeaderNames so the inserted or moved
				// column appears in the SQL and the headers in the same position.
				EnsureUrlRankColumnPositioning();

				if (!_disableCount)
				{
					countSql = ObjectPools.StringBuilderPool.Get();
					AppendCaseSensitivePragmaIfNeeded(countSql, hasUrlPredicate, true);
					AppendCountFromClause(countSql, useCorrelated, isQueryingMissing, lostAndFound.IsQueryingFixedHintUrls);
					// Called on the count builder so any laf INNER JOIN lands after the count FROM
					// clause and before WHERE.
					var countLafWhere = lostAndFound.BuildJoinAndWhereForCount(countSql);
					AppendWhereAndTemplate(countSql, builderResult.Sql, countLafWhere);
					AppendCaseSensitivePragmaIfNeeded(countSql, hasUrlPredicate, false);
				}

				sql = ObjectPools.StringBuilderPool.Get();
				select = ObjectPools.StringBuilderPool.Get();
				AppendCaseSensitivePragmaIfNeeded(sql, hasUrlPredicate, true);
				sql.AppendLine("SELECT ");

				// Row number is always 0 and will be computed in-memory after materialization
				// by ApplyRowNumbers for the correct sort/page context. Use a local StringBuilder
				// for the select row object to allow for complex subqueries
				select.Append(" 0 as RowNumber,");
				
				BuildSelectFields(select, isQueryingMissing, useCorrelated, joinTableName, joinCondition);
				select.TrimComma();

				sql.Append(select);
				AppendFromAndJoin(sql, isQueryingMissing, useCorrelated);

				var itemsLafWhere = lostAndFound.BuildJoinAndWhereForItems(sql);
				// The id range filter is only applied when both ids are positive; the paging
				// constructor leaves the page size at 0, so no LIMIT is added either.
				// When AppendWhere wrote no WHERE (no predicates, id range or laf filter) the
				// template filter writes its own.
				AddHtmlTemplateNumberWhere(sql, !AppendWhere(sql, builderResult.Sql, itemsLafWhere, _startId, _endId));
				if (_settings.Join.HasValue && _settings.Distinct && !useCorrelated && !isQueryingMissing)
					sql.Append("GROUP BY u.Id ");

				// Apply sorting, which is pretty easy
				orderBy = AppendOrderBy(sql, useCorrelated, joinTableName, joinCondition);

				var offset = AppendLimitOffset(sql);
				AppendCaseSensitivePragmaIfNeeded(sql, hasUrlPredicate, false);

				// Create parameters once here. They'll be reused for both queries.
				var parameters = new DynamicParameters(builderResult.Parameters);

				// Execute the count query
				int total = 0;
				var countSqlString = countSql?.ToString();
				try
				{
					if (countSqlString == null)
					{
						// -1 tells callers the total was not computed; the early return on zero
						// below is skipped in that case.
						total = UnknownTotal;
					}
					else
					{
						total = connection.ExecuteScalar<int>(countSqlString, parameters);
					}
				}
				catch (Exception ex)
				{
					// The crawl id is attached to the exception for the outer log handler before
					// it is rethrown.
					ex.Data["WebsiteAuditCrawlId"] = _settings.WebsiteAuditCrawlId;

					throw;
				}

				var columns = _settings.Columns.Select(c => c.PropertyName).ToList();

				var headers = DataBuilder.HeaderNames(columns, new[]
				{
					typeof(UrlResource),
					typeof(Google.GoogleSearchConsole.GoogleSearchConsoleData),
					typeof(Resource),
					typeof(LostAndFoundUrl)
				});

				// Insert a row number column display name
				headers.Insert(0, "RowNumber");

				// if count was loaded and is 0, no other data required
				if (!_disableCount && total == 0)
					return new ReportQueryResults { Items = null, Total = total, Columns = columns, Headers = headers };

				// Execute the items query using the same parameters instance we created earlier.
				// The parameters are already built with the correct names and values.
				var actualSql = sql.ToString();
				List<object> items;
				try
				{
					items = connection.Query(actualSql, parameters).AsList();
				}
				catch (Exception ex)
				{
					ex.Data["WebsiteAuditCrawlId"] = _settings.WebsiteAuditCrawlId;

					throw;
				}

				// if no results were loaded, return early..
				if (!items.HasItems())
					return new ReportQueryResults { Items = null, Total = total, Columns = columns, Headers = headers, IsMissingUrlData = isQueryingMissing };

				var converted = DynamicConverter.ConvertList(items, columnTypes);
				// The offset from the LIMIT clause numbers rows by page: page 3 of 50 gives rows
				// 101 to 150.
				ApplyRowNumbers(converted, offset);

				return new ReportQueryResults
				{
					Items = converted,
					Total = total,
					Columns = columns,
					Headers = headers,
					IsMissingUrlData = isQueryingMissing
				};
			}
			catch (Exception e)
			{
				var reason = e.Message;

				// This happens when there is an issue with the attached Rank database
				if (reason.Contains("Query logic failed error or corrupt", StringComparison.Ordinal))
					reason = reason.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");

				StaticServiceProvider.Common.Logger
					.ForContext<ReportQuery<T>>()
					.Error(e, "Error executing report query for {WebsiteAuditCrawlId}", _settings.WebsiteAuditCrawlId);

				return new ReportQueryResults
				{
					Error = reason,
					Items = new List<object>(),
					Total = 0
				};
			}
			finally
			{
				// The laf attachment belongs to this connection and must be released even after a
				// failure, or a later attach under the same name fails.
				if (lostAndFound.Attached)
					connection.Execute("DETACH DATABASE laf");

				if (countSql != null)
					ObjectPools.Return(countSql);

				if (sql != null)
					ObjectPools.Return(sql);

				if (select != null)
					ObjectPools.Return(select);

				if (orderBy != null)
					ObjectPools.Return(orderBy);
			}
		}

		private IDictionary<string, Type> BuildColumnTypes(bool queryingMissingUrls)
		{
			var columnDataTypes = queryingMissingUrls
				? DynamicConverter.PropertyTypeDictionary<LostAndFoundUrl>()
				: DynamicConverter.PropertyTypeDictionary<T>();

			// Missing-URL rows come only from the laf table, so no joined types are added.
			if (queryingMissingUrls || !_settings.Join.HasValue)
				return columnDataTypes;

			switch (_settings.Join.Value)
			{
				case TableJoin.ResourceByUrl:
				case TableJoin.ResourceByParent:
				case TableJoin.ResourceByUrlWithParent:
					AddColumnsTypes(columnDataTypes, DynamicConverter.PropertyTypeDictionary<Resource>());
					break;
				// Joined types are added after the main type; on a name clash the main type is
				// kept.
				case TableJoin.GoogleSearchConsole:
					AddColumnsTypes(columnDataTypes, DynamicConverter.PropertyTypeDictionary<Google.GoogleSearchConsole.GoogleSearchConsoleData>());
					break;
				case TableJoin.WappalyzerApplication:
					AddColumnsTypes(columnDataTypes, DynamicConverter.PropertyTypeDictionary<Dalrotix.Core.Wappalyzer.UrlWappalyzerApplication>());
					break;
			};

			return columnDataTypes;
		}

		private (PredicateBuilderResult Result, bool HasUrlPredicate) BuildPredicates(PredicateBuilder builder, IDictionary<string, Type> columnTypes)
		{
			var hasUrlPredicate = false;

			// Check if any existing predicate references Url column
			for (var i = 0; i < _settings.Predicates.Count; i++)
			{
				// Only an exact "Url" field switches on case-sensitive LIKE; "p.Url" or other
				// aliases do not.
				if (_settings.Predicates[i].Field.Equals("Url", StringComparison.Ordinal))
				{
					hasUrlPredicate = true;
					break;
				}
			}

			// In these lost-and-found modes user predicates are ignored and only rules are
			// applied, with fields rewritten to the laf table.
			if (_settings.LostAndFoundHintIndex.HasValue &&
			    (_settings.LostAndFoundHintState == 3 ||
			     _settings.LostAndFoundHintState == 4 ||
			     _settings.LostAndFoundUrlState == 4))
			{
				var queryBuilder = PredicateBuilder.Build(new List<Predicate>(), columnTypes);

				// Apply Rule parameters to the Builder before returning
				if (_settings.Rule != null && _settings.Rule.Rules.Count > 0)
				{
					if (_settings.Rule != null && _settings.Rule.Rules.Count > 0)
					{
						foreach (var rule in _settings.Rule.Rules)
						{
							// This changes the shared rule objects, so running the same settings
							// again would prefix "laf." a second time.
							rule.Field = "laf." + rule.Field;
						}
						
						if (queryBuilder.Sql.Length > 0)
							queryBuilder.Sql += " AND ";

						queryBuilder = PredicateBuilder.BuildRules(_settings.Rule, queryBuilder);
					}
				}

				return (queryBuilder, hasUrlPredicate);
			}

			var resultBeforePragma = PredicateBuilder.Build(
				_settings.Predicates,
				columnTypes);

			// Apply Rule parameters to the Builder before returning
			if (_settings.Rule != null && _settings.Rule.Rules.Count > 0)
			{

				// BuildRules appends to the existing SQL, so the joining AND is added first.
				if (resultBeforePragma.Sql.Length > 0)
					resultBeforePragma.Sql += " AND ";

				resultBeforePragma = PredicateBuilder.BuildRules(_settings.Rule, resultBeforePragma);
			}

			return (resultBeforePragma, hasUrlPredicate);
		}

		private void EnsureUrlRankColumnPositioning()
		{
			Predicate urlTypePredicate = null;
			for (int i = 0; i < _settings.Predicates.Count; i++)
			{
				if (_settings.Predicates[i].Field.Equals("UrlType", StringComparison.Ordinal))
				{
					urlTypePredicate = _settings.Predicates[i];
					break;
				}
			}

			bool isInternalOnly = false;
			if (urlTypePredicate != null)
			{
				if (urlTypePredicate.PredicateOperator == PredicateOperator.Equal)
				{
					// Enum.Parse throws on a value that is not a UrlType name or number; the outer
					// catch then returns it as Error.
					isInternalOnly = Enum.Parse<UrlType>(urlTypePredicate.Value.ToString()) == UrlType.Internal;
				}
				else if (urlTypePredicate.PredicateOperator == PredicateOperator.In)
				{
					var span = urlTypePredicate.Value.ToString().AsSpan();
					foreach (var range in span.Split(','))
					{
						// Each comma-separated part is trimmed, so "1, 2" works; a single Internal
						// value in the list counts as internal-only.
						var val = span[range].Trim();
						if (!val.IsEmpty && Enum.Parse<UrlType>(val) == UrlType.Internal)
						{
							isInternalOnly = true;
							break;
						}
					}
				}
			}

			if (isInternalOnly)
			{
				if (!_urlsOnly && !_settings.ExplorerUpdatedColumns)
				{
					// this is a pain, but for new reports we always expect Url Rank to be the third column
					_settings.Columns.Insert(2, new ExplorerColumn { PropertyName = nameof(UrlResource.InternalFollowedInlinkUrlPercentile), DisplayName = "UR" });
				}
				else
				{
					// for existing reports we need to move this column if it is elsewhere
					var index = _settings.Columns.Select(c => c.PropertyName).ToList().IndexOf(nameof(UrlResource.InternalFollowedInlinkUrlPercentile));
					// Only a column after position 2 is moved; one earlier stays where it is.
					if (index > 2)
					{
						var urlRank = _settings.Columns[index];
						_settings.Columns.RemoveAt(index);
						_settings.Columns.Insert(2, urlRank);
					}
				}
			}
		}

		private void BuildSelectFields(StringBuilder fieldsSql, bool queryingMissing, bool useCorrelated, string joinTable, string joinCond)
		{
			var columns = _settings.Columns;
			var totalColumns = columns.Count;
			var addHttpStatus = _addExplorerDefaultColumns && !columns.Any(c => c.PropertyName.Equals(nameof(UrlResource.HttpStatus), StringComparison.Ordinal));
			var addUrlType = _addExplorerDefaultColumns && !columns.Any(c => c.PropertyName.Equals(nameof(UrlResource.UrlType), StringComparison.Ordinal));
			var addContentType = _addExplorerDefaultColumns && !columns.Any(c => c.PropertyName.Equals(nameof(UrlResource.ContentType), StringComparison.Ordinal));

			for (var i = 0; i < totalColumns; ++i)
			{
				var pn = columns[i].PropertyName;
				var pnSpan = pn.AsSpan();
				if (pnSpan.Equals("p.Url".AsSpan(), StringComparison.Ordinal))
				{
					// The parent URL comes from the alias "p", which only the Lighthouse join
					// defines.
					fieldsSql.Append("p.Url as ParentUrl,");
					continue;
				}

				// Strip the table alias from source-qualified properties
				ReadOnlySpan<char> propName = pnSpan;
				// Aliases are stripped only for matching below; the non-correlated branch appends
				// the full name, so the alias must exist in the FROM.
				if (pnSpan.StartsWith("r."))
					propName = pnSpan.Slice(2);
				else if (pnSpan.StartsWith("gsc."))
					propName = pnSpan.Slice(4);
				else if (pnSpan.StartsWith("a."))
					propName = pnSpan.Slice(2);

				// Columns that live on the joined table are read through a correlated subquery
				if (useCorrelated && _settings.Join.HasValue && IsJoinedTableColumn(propName, _settings.Join.Value))
				{
					fieldsSql.Append(BuildCorrelatedSubquery(propName.ToString(), joinTable, joinCond));
					fieldsSql.Append(',');
					continue;
				}

				if (queryingMissing)
				{
					// Columns not stored in the laf table are projected as NULL so the row shape
					// and headers still line up with the requested columns.
					if (IsColumnAvailableInLafTable(propName))
					{
						fieldsSql.Append("laf.");
						fieldsSql.Append(propName);
						fieldsSql.Append(',');
					}
					else
					{
						fieldsSql.Append("NULL as ");
						fieldsSql.Append(propName);
						fieldsSql.Append(',');
					}
				}
				else
				{
					if (pnSpan.IndexOf('.') == -1)
						fieldsSql.Append("u.");
					fieldsSql.Append(pn);
					fieldsSql.Append(',');
				}
			}

			if (_addExplorerDefaultColumns && !queryingMissing)
			{
				if (addHttpStatus)
					fieldsSql.Append(queryingMissing ? "laf.HttpStatus," : "u.HttpStatus,");

				if (addUrlType)
					fieldsSql.Append(queryingMissing ? "NULL as UrlType," : "u.UrlType,");

				if (addContentType)
					fieldsSql.Append(queryingMissing ? "NULL as ContentType," : "u.ContentType,");
			}

			// UrlHash and Id are always selected for row identity even when not shown; laf rows
			// expose UriHash under the UrlHash name.
			if (!columns.Any(c => c.PropertyName.Equals("UrlHash", StringComparison.Ordinal)))
				fieldsSql.Append(queryingMissing ? "laf.UriHash as UrlHash," : "u.UrlHash,");

			if (!queryingMissing)
			{
				if (!columns.Any(c => c.PropertyName.Equals("Id", StringComparison.Ordinal)))
					fieldsSql.Append("u.Id,");
			}
		}

		private void AppendFromAndJoin(StringBuilder sql, bool queryingMissing, bool useCorrelated)
		{
			if (queryingMissing)
			{
				sql.Append(" FROM laf.LostAndFoundUrl laf ");
				return;
			}

			if (_settings.Join.HasValue)
				AddJoin(sql);
			else
				sql.Append(" FROM UrlResource u ");
		}

		private static void AppendCaseSensitivePragmaIfNeeded(StringBuilder sql, bool hasUrlPredicate, bool enable)
		{
			if (!hasUrlPredicate)
				return;

			if (enable)
				sql.AppendLine("PRAGMA case_sensitive_like = true;");
			else
				sql.AppendLine("; PRAGMA case_sensitive_like = false;");
		}

		/// <returns>Whether a WHERE was written.</returns>
		private static bool AppendWhere(StringBuilder sql, string predicatesSql, StringBuilder lafWhere, int startId, int endId)
		{
			// With no conditions at all no WHERE is written.
			if (string.IsNullOrEmpty(predicatesSql) && (startId <= 0 || endId <= 0) && lafWhere == null)
				return false;

			sql.Append("WHERE ");
			var hasPrev = false;

			if (startId > 0 && endId > 0)
			{
				// The range includes startId but not endId: 1 to 50 returns ids 1 through 49.
				sql.Append($" u.Id >= {startId} AND u.Id < {endId}");
				hasPrev = true;
			}

			if (!string.IsNullOrEmpty(predicatesSql))
			{
				if (hasPrev) sql.Append(" AND ");
				sql.Append(predicatesSql).Append(' ');
				hasPrev = true;
			}

			if (lafWhere != null)
			{
				if (hasPrev) sql.Append(" AND ");
				sql.Append(lafWhere);
			}

			return true;
		}

		private void AppendCountFromClause(StringBuilder sql, bool useCorrelated, bool queryingMissing, bool queryingFixedHintUrls)
		{
			if (queryingMissing)
			{
				sql.Append("SELECT COUNT(0) FROM laf.LostAndFoundUrl laf ");
				return;
			}

			if (useCorrelated)
			{
				// In the correlated form there is no join in the count, so DISTINCT only matters
				// when requested.
				sql.Append(_settings.Distinct ? "SELECT COUNT(DISTINCT u.Id) FROM UrlResource u " : "SELECT COUNT(0) FROM UrlResource u ");
				return;
			}

			if (_settings.Join.HasValue)
			{
				sql.Append(_settings.Distinct ? "SELECT COUNT(DISTINCT u.Id) " : "SELECT COUNT(0) ");
				AddJoin(sql);
			}
			else
			{
				sql.Append("SELECT COUNT(0) FROM UrlResource u ");
			}
		}

		private void AppendWhereAndTemplate(StringBuilder sql, string predicatesSql, StringBuilder lafWhere)
		{
			// The template filter alone writes its own WHERE below.
			if (string.IsNullOrEmpty(predicatesSql) && lafWhere == null && _settings.TemplateNumber == 0)
				return;

			if (!string.IsNullOrEmpty(predicatesSql) || lafWhere != null)
				sql.Append("WHERE ");
			var hasPrev = false;

			if (!string.IsNullOrEmpty(predicatesSql))
			{
				sql.Append(predicatesSql);
				hasPrev = true;
			}

			if (lafWhere != null)
			{
				if (hasPrev) sql.Append(" AND ");
				sql.Append(lafWhere);
				hasPrev = true;
			}

			AddHtmlTemplateNumberWhere(sql, !hasPrev); // If hasPrev is false (no prev predicates), addWhere will be true
		}

		private static readonly Regex SortFieldPattern = new Regex(
			@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$",
			RegexOptions.Compiled);

		private StringBuilder AppendOrderBy(StringBuilder sql, bool useCorrelated, string joinTableName, string joinCondition)
		{
			if (!_settings.Sort.HasItems())
				return null;

			var orderBy = ObjectPools.StringBuilderPool.Get();

			foreach (var sort in _settings.Sort)
			{
				ReadOnlySpan<char> sortField = sort.Field.AsSpan();

				// for some reason we have to double-check that the column name is in the list of columns in the _settings
				// (helps with the count stuff)
				if (!_settings.Columns.Exists(c => sort.Field.AsSpan().EndsWith(c.PropertyName, StringComparison.OrdinalIgnoreCase)))
					continue;

				// sort fields are column names, optionally prefixed with a table alias
				if (sort.Field == null || !SortFieldPattern.IsMatch(sort.Field))
					continue;

				// Column name contains dot, thus it's notated with its table
				if (sortField.IndexOf('.') > -1)
				{
					if (useCorrelated && _settings.Join.HasValue)
					{
						// Columns that live on the joined table are sorted through a correlated subquery
						ReadOnlySpan<char> propPart = sortField;
						if (sortField.StartsWith("r."))
							propPart = sortField.Slice(2);
						else if (sortField.StartsWith("gsc."))
							propPart = sortField.Slice(4);
						else if (sortField.StartsWith("a."))
							propPart = sortField.Slice(2);

						// A length change shows a known alias was removed; other aliases are left
						// as written.
						if (propPart.Length != sortField.Length && IsJoinedTableColumn(propPart, _settings.Join.Value))
						{
							orderBy.Append(BuildCorrelatedSubqueryExpression(propPart.ToString(), joinTableName, joinCondition));
						}
						else
						{
							orderBy.Append(sort.Field);
						}
					}
					else
					{
						orderBy.Append(sort.Field);
					}
				}
				else
				{
					// We need to add alias to column
					orderBy.Append("u.")
						.Append(sort.Field);
				}

				// Every operator other than Asc sorts descending.
				orderBy.Append(sort.Operator == SortOperator.Asc
					? " ASC,"
					: " DESC,");
			}

			if (orderBy.Length > 0)
			{
				sql.Append(" ORDER BY ");
				orderBy.TrimComma();
				sql.Append(orderBy);
			}

			// The builder is returned even when empty so the caller can return it to the pool.
			return orderBy;
		}

		private int AppendLimitOffset(StringBuilder sql)
		{
			// A page size of zero or less means no LIMIT, and rows are numbered from 1.
			if (_pageSize <= 0) return 0;

			sql.Append(" LIMIT ").Append(_pageSize);
			// Page 1 and page 0 (turned into 1 by the constructors) both start at offset 0; page 4
			// of 25 skips 75 rows.
			var offset = _pageNumber > 1 ? (_pageNumber - 1) * _pageSize : 0;

			if (offset > 0)
				sql.Append(" OFFSET ").Append(offset);

			return offset;
		}

		private static void ApplyRowNumbers(IList<object> items, int offset)
		{
			if (items == null || items.Count == 0)
				return;

			var start = offset + 1;
			for (var i = 0; i < items.Count; i++)
			{
				((dynamic)items[i]).RowNumber = start++;
			}
		}

		private static bool IsColumnAvailableInLafTable(ReadOnlySpan<char> columnName)
		{
			return columnName.Equals("Url", StringComparison.Ordinal) ||
			       columnName.Equals("UriHash", StringComparison.Ordinal) ||
			       columnName.Equals("HttpStatus", StringComparison.Ordinal) ||
			       columnName.Equals("CrawlStatus", StringComparison.Ordinal) ||
			       columnName.Equals("IndexableStatus", StringComparison.Ordinal) ||
			       columnName.Equals("CrawlSource", StringComparison.Ordinal) ||
			       columnName.Equals("UrlSource", StringComparison.Ordinal) ||
			       columnName.Equals("LostAndFoundState", StringComparison.Ordinal) ||
			       columnName.Equals("PreviousTriggeredHints", StringComparison.Ordinal) ||
			       columnName.Equals("CurrentTriggeredHints", StringComparison.Ordinal);
		}

		private void AddJoin(StringBuilder sql)
		{
			var useCorrelated = ShouldUseCorrelatedSubqueries(_settings.Join);

			switch (_settings.Join)
			{
				case TableJoin.None:
					sql.Append(" FROM UrlResource u ");
					break;
				case TableJoin.ResourceByUrl:
				case TableJoin.ResourceByParent:
					if (useCorrelated)
					{
						sql.Append(" FROM UrlResource u ");
					}
					else
					{
						sql.Append(_settings.Join == TableJoin.ResourceByParent
							? " FROM Resource r LEFT JOIN UrlResource u ON u.UrlHash = r.ParentUrlHash "
							: " FROM Resource r LEFT JOIN UrlResource u ON u.UrlHash = r.UrlHash ");
					}
					break;
				case TableJoin.ResourceByUrlWithParent:
					if (useCorrelated)
					{
						sql.Append(" FROM UrlResource u ");
						sql.Append("LEFT JOIN UrlResource p ON p.UrlHash = (SELECT ParentUrlHash FROM Resource WHERE UrlHash = u.UrlHash LIMIT 1) ");
					}
					else
					{
						sql.Append(" FROM Resource r ");
						sql.Append("LEFT JOIN UrlResource u ON u.UrlHash = r.UrlHash ");
						sql.Append("LEFT JOIN UrlResource p ON p.UrlHash = r.ParentUrlHash ");
					}
					break;
				case TableJoin.GoogleSearchConsole:
					sql.Append(" FROM GoogleSearchConsoleData gsc ");
					sql.Append("LEFT JOIN UrlResource u ON u.UrlHash = gsc.UrlHash ");
					break;
				case TableJoin.Link:
					sql.Append(" FROM UrlResource u ");
					// Compressed links skip self-links, where the href hash equals the parent
					// hash.
					sql.Append(_settings.CompressLinks
						? "LEFT JOIN UrlResourceLink l ON u.UrlHash = l.ParentUrlHash AND l.HrefHash <> l.ParentUrlHash "
						: "LEFT JOIN Link l ON u.UrlHash = l.ParentUrlHash ");
					break;
				case TableJoin.BackLink:
					sql.Append(" FROM UrlResource u ");
					sql.Append("LEFT JOIN Link l ON u.UrlHash = l.ParentUrlHash ");
					break;
				case TableJoin.CanonicalUrl:
					sql.Append(" FROM CanonicalUrl c ");
					sql.Append("LEFT JOIN UrlResource u ON u.UrlHash = c.ParentUrlHash ");
					break;
				case TableJoin.AlternativeAnnotation:
					sql.Append(" FROM AlternativeAnnotation a ");
					sql.Append("LEFT JOIN UrlResource u ON u.UrlHash = a.ParentUrlHash ");
					break;
				case TableJoin.HreflangAnnotation:
					sql.Append(" FROM HreflangAnnotation h ");
					sql.Append("LEFT JOIN UrlResource u ON u.UrlHash = h.ParentUrlHash ");
					break;
				case TableJoin.UrlCookieInfo:
					sql.Append(" FROM UrlCookieInfo uci ");
					sql.Append("LEFT JOIN UrlResource u ON u.UrlHash = uci.UrlHash ");
					break;
				case TableJoin.WappalyzerApplication:
					sql.Append(" FROM UrlWappalyzerApplication a ");
					sql.Append("LEFT JOIN UrlResource u ON u.UrlHash = a.UrlHash ");
					break;
			}
		}

		private static void AddColumnsTypes(IDictionary<string, Type> columnDataTypes, IDictionary<string, Type> joinColumnDataTypes)
		{
			if (joinColumnDataTypes == null)
				return;

			// Add the join columns after, ignoring duplicates
			foreach (var (name, type) in joinColumnDataTypes)
			{
				// TryAdd keeps the first type seen for a name, so the main table's type wins.
				columnDataTypes.TryAdd(name, type);
			}
		}

		private void AddHtmlTemplateNumberWhere(StringBuilder sql, bool addWhere = false)
		{
			// append predicate to filter by template number if required
			if (_settings.TemplateNumber == 0)
				return;

			// rare case where there are no predicates
			if (addWhere)
				sql.Append(" WHERE ");
			else
				sql.Append(" AND ");

			// TemplateNumber is an integer from settings, inserted as a literal rather than a
			// parameter.
			sql.Append($" u.TemplateNumber = {_settings.TemplateNumber} ");
		}


		private ReportQueryResults SqlQuery(IDbConnection connection)
		{
			StringBuilder countSql = null;
			StringBuilder sql = null;
			StringBuilder columns = null;
			IDbTransaction transaction = null;

			try
			{
				if (ContainsForbiddenOperation(_sql, out var forbiddenMessage))
					return new ReportQueryResults { Error = forbiddenMessage };

				var columnTypes = DynamicConverter.PropertyTypeDictionary<UrlResource>();

				// Input SQL becomes the row projection. Convert multi-line SQL into a
				// single-line SQLite string, then split the three areas we need:
				// select columns, WHERE, and ORDER BY.
				if (_sql.AsSpan().Contains('\r') || _sql.AsSpan().Contains('\n'))
					_sql = _sql.Replace("\r\n", " ").Replace("\n", " ");

				var selectAt = _sql.IndexOf("SELECT ", StringComparison.OrdinalIgnoreCase);
				var fromAt = _sql.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);

				// Assumes both SELECT and FROM are present with SELECT first; otherwise the span
				// arguments are out of range and the catch below returns the message as Error.
				ReadOnlySpan<char> selectValues = _sql.AsSpan(selectAt, fromAt - selectAt);

				// Parse the SQL just to reuse the existing clause split logic.
				var sqlBreakdown = new SqlSyntaxParser();
				sqlBreakdown.Parse(_sql);
				var whereClause = sqlBreakdown.WhereClause;
				var orderByClause = sqlBreakdown.OrderByClause;

				// Prepend report-centric clauses
				switch (_reportQueryType)
				{
					case ReportQueryType.Internal:
						// The report filter is joined with AND ahead of the user's clause.
						whereClause = $"UrlType IN (0,1) AND {whereClause}";
						break;
					case ReportQueryType.External:
						whereClause = $"UrlType = 2 AND {whereClause}";
						break;
					case ReportQueryType.Resources:
						whereClause = $"UrlType IN (3, 4) AND {whereClause}";
						break;
				}

				// Without a clause of the user's, the report filter stands alone.
				if (whereClause.EndsWith(" AND ", StringComparison.Ordinal))
					whereClause = whereClause[..^5];

				// Only the empty case falls back to the crawl id filter; a user-given WHERE is
				// used without a crawl id restriction.
				if (whereClause.IsNullOrEmpty())
					whereClause = $"WebsiteAuditCrawlId = {_websiteAuditCrawlId}";

				var whereStatement = CleanWhereStatement(whereClause);

				// First get the total count
				if (!_disableCount)
				{
					countSql = ObjectPools.StringBuilderPool.Get();
					countSql.AppendLine("SELECT COUNT(0) ");
					countSql.AppendLine("FROM UrlResource ");
					countSql.AppendLine($"WHERE {whereStatement} ");
				}

				// Now get the items
				sql = ObjectPools.StringBuilderPool.Get();

				// Then split by comma to get a ROW of columns
				var columnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Id", "Url" };

				// All spaces are removed before splitting on commas, so an expression such as "a
				// AS b" becomes "aASb".
				var selectValueColumns = selectValues.ToString().Replace("SELECT", string.Empty, StringComparison.OrdinalIgnoreCase).Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase).AsSpan();
				foreach (var range in selectValueColumns.Split(','))
				{
					var columnRange = selectValueColumns[range];
					if (!columnRange.IsEmpty)
					{
						var columnName = CleanColumnData(columnRange.ToString());
						var columnSpan = columnName.AsSpan();
						if (!columnSpan.Equals("URL".AsSpan(), StringComparison.OrdinalIgnoreCase) && !columnSpan.Equals("ID".AsSpan(), StringComparison.OrdinalIgnoreCase))
							columnNames.Add(columnName);
					}
				}

				columns = ObjectPools.StringBuilderPool.Get();

				// Now add the columns
				var isFirst = true;
				foreach (var c in columnNames)
				{
					if (!isFirst)
						columns.Append(',');

					columns.Append(c);
					isFirst = false;
				}

				var query = columns.ToString();

				sql.AppendLine($"SELECT {query} ");
				sql.AppendLine("FROM UrlResource ");
				sql.AppendLine($"WHERE {whereStatement} ");

				if (orderByClause.IsNotNullOrEmpty()) 
					sql.AppendLine($"ORDER BY {CleanColumnData(orderByClause)}");

				sql.AppendLine($"LIMIT {_pageSize} ");

				var offset = _pageNumber > 1 ? (_pageNumber - 1) * _pageSize : 0;
				if (offset > 0)
					sql.AppendLine($" OFFSET {offset}");

				var actualSql = sql.ToString();

				// Checked after all pieces are assembled, since a separator can come from the
				// WHERE or ORDER BY text as well as the select list.
				if (HasStatementSeparator(actualSql) || (countSql != null && HasStatementSeparator(countSql.ToString())))
					return new ReportQueryResults { Error = "Sorry, only a single statement is available via this terminal." };
				
				// Both queries share one transaction so the count and the page read the same
				// snapshot; it is rolled back on any exception.
				transaction = connection.BeginTransaction();
				var items = DynamicConverter.ConvertList(connection.Query(actualSql, transaction: transaction).AsList(), columnTypes);

				var customProperties = columnNames.ToList();

				var headers = DataBuilder.HeaderNames(customProperties, new[]
				{
					typeof(UrlResource),
					typeof(Google.GoogleSearchConsole.GoogleSearchConsoleData),
					typeof(Resource)
				});

				// countSql is non-null here whenever counting is enabled, since it is built under
				// the same _disableCount check.
				var total = _disableCount ? UnknownTotal : connection.ExecuteScalar<int>(countSql.ToString(), transaction: transaction);

				transaction.Commit();
				return new ReportQueryResults
				{
					Items = items,
					Total = total,
					Columns = customProperties,
					Headers = headers
				};
			}
			catch (Exception e)
			{
				transaction?.Rollback();

				var reason = e.Message;

				// This happens when there is an issue with the attached Rank database
				if (reason.Contains("Query logic failed error or corrupt", StringComparison.Ordinal))
					reason = reason.Replace("Query logic failed error or corrupt", "SQL logic error or missing database");

				return new ReportQueryResults
				{
					Error = reason
				};
			}
			finally
			{
				transaction?.Dispose();

				if (countSql != null)
					ObjectPools.Return(countSql);

				if (sql != null)
					ObjectPools.Return(sql);

				if (columns != null)
					ObjectPools.Return(columns);
			}
		}

		private static bool ContainsForbiddenOperation(string sql, out string errorMessage)
		{
			var span = sql.AsSpan();

			// Keywords are matched with a trailing space as substrings anywhere, including inside
			// literals; "COUNT " is blocked because the count is built here.
			if (span.Contains("DELETE ", StringComparison.OrdinalIgnoreCase))
			{
				errorMessage = "What!? Why would you want to delete your data?";
				return true;
			}

			if (span.Contains("UPDATE ", StringComparison.OrdinalIgnoreCase))
			{
				errorMessage = "Sorry, UPDATE isn't available via this terminal.";
				return true;
			}

			if (span.Contains("INSERT ", StringComparison.OrdinalIgnoreCase))
			{
				errorMessage = "Sorry, INSERT isn't available via this terminal.";
				return true;
			}

			if (span.Contains("JOIN ", StringComparison.OrdinalIgnoreCase))
			{
				errorMessage = "Sorry, JOIN isn't available via this terminal.";
				return true;
			}

			if (span.Contains("COUNT ", StringComparison.OrdinalIgnoreCase))
			{
				errorMessage = "Sorry, COUNT isn't available via this terminal.";
				return true;
			}

			errorMessage = null;
			return false;
		}

		/// <summary>
		/// Scans for ';' outside quoted identifiers, string literals and comments; an unterminated
		/// quote or comment ends the scan and reports no separator.
		/// </summary>
		private static bool HasStatementSeparator(string sql)
		{
			for (var i = 0; i < sql.Length; i++)
			{
				var c = sql[i];
				if (c == ';')
					return true;

				if (c == '\'' || c == '"' || c == '`' || c == '[')
				{
					var end = sql.IndexOf(c == '[' ? ']' : c, i + 1);
					if (end < 0)
						return false;
					// Jumps to the closing quote; the loop's i++ then resumes after it. A doubled
					// quote inside a literal closes and reopens at once, which gives the same
					// result.
					i = end;
				}
				else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
				{
					var end = sql.IndexOf('\n', i + 2);
					if (end < 0)
						return false;
					i = end;
				}
				else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
				{
					var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					if (end < 0)
						return false;
					i = end + 1;
				}
			}

			return false;
		}

		private static string CleanWhereStatement(string where)
		{
			var builder = ObjectPools.StringBuilderPool.Get();

			try
			{
				// Padding with spaces lets the " label " patterns match at the very start and end
				// of the clause; the padding is trimmed again below.
				builder.Append(' ');
				builder.Append(CleanColumnData(where));
				builder.Append(' ');

				// Enum labels typed by the user are replaced with their stored values; the forms
				// are tried from most specific (LIKE wildcards on both sides) to a bare word, and
				// only the first form that changes the text is applied.
				foreach (var (label, value) in DataBuilder.GetEnumStringValues<T>())
				{
					if (builder.ToString().Contains(label))
					{
						var replaced = false;

						replaced |= TryReplace(builder, $" '%{label}%' ", $" {value} ");
						if (!replaced)
							replaced |= TryReplace(builder, $" '{label}%' ", $" {value} ");
						if (!replaced)
							replaced |= TryReplace(builder, $" '%{label}' ", $" {value} ");
						if (!replaced)
							replaced |= TryReplace(builder, $" '{label}' ", $" {value} ");
						if (!replaced)
							replaced |= TryReplace(builder, $" {label} ", $" {value} ");
					}
				}

				// Check and remove any leading empty spaces
				while (builder.Length > 0 && char.IsWhiteSpace(builder[0]))
				{
					builder.Remove(0, 1);
				}

				// Check and remove any trailing spaces
				while (builder.Length > 0 && char.IsWhiteSpace(builder[builder.Length - 1]))
				{
					builder.Remove(builder.Length - 1, 1);
				}

				return builder.ToString();
			}
			finally
			{
				ObjectPools.Return(builder);
			}
		}

		private static bool TryReplace(System.Text.StringBuilder sb, string oldValue, string newValue)
		{
			// StringBuilder.Replace returns no match count, so a length change is used as the
			// signal; a replacement of equal length would read as "not replaced".
			var before = sb.Length;
			sb.Replace(oldValue, newValue);
			return sb.Length != before;
		}

		private static string CleanColumnData(string statementSnippet)
		{
			if (string.IsNullOrEmpty(statementSnippet))
				return statementSnippet;

			ReadOnlySpan<char> trimmedSpan = statementSnippet.AsSpan().Trim();

			// Check if we actually have any characters to remove, we don't want to do a needless replace
			if (!trimmedSpan.Contains(" . ", StringComparison.Ordinal) &&
				!trimmedSpan.Contains("Url.", StringComparison.OrdinalIgnoreCase) &&
				!trimmedSpan.Contains("UrlResource.", StringComparison.OrdinalIgnoreCase) &&
				!trimmedSpan.Contains("u.", StringComparison.OrdinalIgnoreCase))
			{
				return trimmedSpan.ToString();
			}

			var stringBuilder = ObjectPools.StringBuilderPool.Get();
			try
			{
				// Roll these out a few times since there's a chance not all occur otherwise (e.g. 'Url.Url.X')
				stringBuilder.Append(trimmedSpan);
				stringBuilder.Replace(" . ", ".");
				stringBuilder.Replace("UrlResource.", string.Empty);
				stringBuilder.Replace("urlresource.", string.Empty);
				stringBuilder.Replace("Url.", string.Empty);
				stringBuilder.Replace("url.", string.Empty);
				stringBuilder.Replace("u.", string.Empty);

				return stringBuilder.ToString();
			}
			finally
			{
				ObjectPools.Return(stringBuilder);
			}
		}

		/// <summary>
		/// Determines whether predicates must be applied within correlated scalar subqueries,
		/// rather than on the outer joined query.
		/// </summary>
		private static bool ShouldUseCorrelatedSubqueries(TableJoin? join)
		{
			// Only the ResourceByUrlWithParent join is rewritten to correlated subqueries; ResourceByUrl and
			// ResourceByParent still use the flat join even though the helpers below accept them.
			if (join == null)
				return false;

			return join.Value == TableJoin.ResourceByUrlWithParent;
		}

		/// <summary>
		/// Returns the joined table name and the correlation condition.
		/// The condition references the outer query row via u.* and the joined table via unqualified names.
		/// </summary>
		private static (string TableName, string JoinCondition) GetJoinedTableInfo(TableJoin join)
		{
			// Conditions use unqualified names for the joined table and "u." for the outer row, so
			// they are valid only inside a subquery FROM the named table.
			return join switch
			{
				TableJoin.ResourceByUrl => ("Resource", "UrlHash = u.UrlHash"),
				TableJoin.ResourceByUrlWithParent => ("Resource", "UrlHash = u.UrlHash"),
				// ResourceByParent uses ParentUrlHash on Resources
				TableJoin.ResourceByParent => ("Resource", "ParentUrlHash = u.UrlHash"),
				_ => (string.Empty, string.Empty),
			};
		}

		private static bool IsJoinedTableColumn(ReadOnlySpan<char> propertyName, TableJoin join)
		{
			// Only the Resource joins need correlation; columns shared with UrlResource are handled by the flat join.
			if (join != TableJoin.ResourceByUrl && join != TableJoin.ResourceByParent && join != TableJoin.ResourceByUrlWithParent)
				return false;

			// Compared case-insensitively because sort fields and column names can arrive in any
			// case.
			return propertyName.Equals(nameof(Resource.AltText), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.IsScaledImage), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.IsOffScreen), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.IsHidden), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.ClientWidth), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.ClientHeight), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.NaturalWidth), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.NaturalHeight), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.DisplayWidth), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.DisplayHeight), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.AttributeWidth), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.AttributeHeight), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.DeferOffScreen), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.IsPicture), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.IsCss), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.TotalPixels), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.VisiblePixels), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.Loading), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.TotalBytes), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.EncodedBytes), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.MissingAltText), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.MissingDimensions), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.WastedRatio), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.InSource), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.IsInternal), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.IsProtocolRelative), StringComparison.OrdinalIgnoreCase)
			       || propertyName.Equals(nameof(Resource.Source), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Generates "(SELECT propertyName FROM joinTable WHERE joinCondition LIMIT 1) as propertyName"
		/// </summary>
		private static string BuildCorrelatedSubquery(string propertyName, string tableName, string joinCondition)
		{
			return BuildCorrelatedSubqueryExpression(propertyName, tableName, joinCondition) + " as " + propertyName;
		}

		private static string BuildCorrelatedSubqueryExpression(string propertyName, string tableName, string joinCondition)
		{
			// Generates the subquery SQL: "(SELECT PropertyName FROM Table WHERE JoinCondition LIMIT 1)" using parentheses
			return $"(SELECT {propertyName} FROM {tableName} WHERE {joinCondition} LIMIT 1)";
		}

		/// <summary>
		/// Rewrites predicates on joined table columns into correlated scalar subqueries,
		/// and predicates on the join keys into correlated EXISTS subqueries.
		/// </summary>
		internal static string TransformPredicatesToCorrelatedSubqueries(string predicateSql, TableJoin join, string joinTableName, string joinCondition)
		{
			if (string.IsNullOrEmpty(predicateSql))
				return predicateSql;

			// First rewrite join-key predicates (e.g. r.ParentUrlHash = @p0) into EXISTS subqueries
			var rewrittenForJoinKeys = RewriteJoinKeyPredicates(predicateSql, join, joinTableName, joinCondition);

			var builder = ObjectPools.StringBuilderPool.Get();
			try
			{
				builder.Append(rewrittenForJoinKeys);

				var joinedTableColumns = GetJoinedTableColumns(join);
				if (joinedTableColumns.Count == 0)
					return builder.ToString();

				foreach (var columnName in joinedTableColumns)
				{
					// Wrap the whole alias-qualified reference in parentheses so operators like IN remain attached.
					var subquery = $"(SELECT {columnName} FROM {joinTableName} WHERE {joinCondition} LIMIT 1)";
					// Plain text replacement: a column name that is a prefix of another (e.g.
					// "IsHidden" in a longer name) is replaced inside the longer reference as
					// well. PredicateBuilder writes the reference quoted, as "r"."AltText".
					builder.Replace("r." + columnName, subquery);
					builder.Replace("\"r\".\"" + columnName + "\"", subquery);
					builder.Replace("a." + columnName, subquery);
					builder.Replace("gsc." + columnName, subquery);
				}

				return builder.ToString();
			}
			finally
			{
				ObjectPools.Return(builder);
			}
		}

		private static readonly Regex ParentUrlHashEquality = new Regex(
			@"""?r""?\.""?ParentUrlHash""?\s*(=|<>|!=)\s*(@[A-Za-z_][A-Za-z0-9_]*|-?\d+)",
			RegexOptions.Compiled);

		private static readonly Regex ParentUrlHashIn = new Regex(
			@"""?r""?\.""?ParentUrlHash""?\s+(NOT\s+)?IN\s*\(([^)]+)\)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private static readonly Regex UrlHashEquality = new Regex(
			@"""?r""?\.""?UrlHash""?\s*(=|<>|!=)\s*(@[A-Za-z_][A-Za-z0-9_]*|-?\d+)",
			RegexOptions.Compiled);

		private static readonly Regex UrlHashIn = new Regex(
			@"""?r""?\.""?UrlHash""?\s+(NOT\s+)?IN\s*\(([^)]+)\)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Rewrites join-key references on the aliased join table alias (alias.ParentUrlHash / alias.UrlHash) into
		/// correlated EXISTS subqueries. Assumes predicateSql is already parameterised.
		/// </summary>
		private static string RewriteJoinKeyPredicates(string predicateSql, TableJoin join, string joinTableName, string joinCondition)
		{
			if (join != TableJoin.ResourceByUrl && join != TableJoin.ResourceByParent && join != TableJoin.ResourceByUrlWithParent)
				return predicateSql;

			if (string.IsNullOrEmpty(joinTableName) || string.IsNullOrEmpty(joinCondition))
				return predicateSql;

			var rewritten = predicateSql;

			// Join-key predicates cannot reference "r." once the Resource join is removed, so each
			// is turned into an EXISTS over the correlated table; the value is kept as a parameter
			// name or integer literal, so existing Dapper parameters still bind.
			rewritten = ParentUrlHashEquality.Replace(rewritten, m =>
			{
				var op = m.Groups[1].Value;
				var value = m.Groups[2].Value;
				return $"EXISTS (SELECT 1 FROM {joinTableName} WHERE {joinCondition} AND ParentUrlHash {op} {value})";
			});

			// The IN list is copied verbatim up to the first closing parenthesis, so a nested
			// parenthesis inside the list would cut the match short.
			rewritten = ParentUrlHashIn.Replace(rewritten, m =>
			{
				var notSuffix = m.Groups[1].Value.Trim().Length > 0 ? "NOT " : string.Empty;
				var values = m.Groups[2].Value;
				return $"EXISTS (SELECT 1 FROM {joinTableName} WHERE {joinCondition} AND ParentUrlHash {notSuffix}IN ({values}))";
			});

			rewritten = UrlHashEquality.Replace(rewritten, m =>
			{
				var op = m.Groups[1].Value;
				var value = m.Groups[2].Value;
				return $"EXISTS (SELECT 1 FROM {joinTableName} WHERE {joinCondition} AND UrlHash {op} {value})";
			});

			rewritten = UrlHashIn.Replace(rewritten, m =>
			{
				var notSuffix = m.Groups[1].Value.Trim().Length > 0 ? "NOT " : string.Empty;
				var values = m.Groups[2].Value;
				return $"EXISTS (SELECT 1 FROM {joinTableName} WHERE {joinCondition} AND UrlHash {notSuffix}IN ({values}))";
			});

			return rewritten;
		}

		/// <summary>
		/// Returns the list of properties from the joined table that need correlation.
		/// </summary>
		private static List<string> GetJoinedTableColumns(TableJoin join)
		{
			if (join == TableJoin.ResourceByUrl || join == TableJoin.ResourceByParent || join == TableJoin.ResourceByUrlWithParent)
			{
				// Return the actual properties we need to correlate from Resource
				return new List<string>
				{
					nameof(Resource.AltText),
					nameof(Resource.IsScaledImage),
					nameof(Resource.IsOffScreen),
					nameof(Resource.IsHidden),
					nameof(Resource.ClientWidth),
					nameof(Resource.ClientHeight),
					nameof(Resource.NaturalWidth),
					nameof(Resource.NaturalHeight),
					nameof(Resource.DisplayWidth),
					nameof(Resource.DisplayHeight),
					nameof(Resource.AttributeWidth),
					nameof(Resource.AttributeHeight),
					nameof(Resource.DeferOffScreen),
					nameof(Resource.IsPicture),
					nameof(Resource.IsCss),
					nameof(Resource.TotalPixels),
					nameof(Resource.VisiblePixels),
					nameof(Resource.Loading),
					nameof(Resource.TotalBytes),
					nameof(Resource.EncodedBytes),
					nameof(Resource.MissingAltText),
					nameof(Resource.MissingDimensions),
					nameof(Resource.WastedRatio),
					nameof(Resource.InSource),
					nameof(Resource.IsInternal),
					nameof(Resource.IsProtocolRelative),
					nameof(Resource.Source),
				};
			}

			return new List<string>();
		}

		private sealed class LostAndFoundContext
		{
			private readonly ReportQuerySettings<T> _settings;

			public bool Attached { get; private set; }

			/// <summary>
			/// Both flags require a successful attach and a positive hint index; a hint index of 0
			/// never selects these modes even though the attach step accepts it.
			/// </summary>
			public bool IsQueryingMissingUrls =>
				Attached && _settings.LostAndFoundUrlState == 4 &&
				_settings.LostAndFoundHintIndex > 0;

			public bool IsQueryingFixedHintUrls =>
				Attached && _settings.LostAndFoundHintState == 4 &&
				_settings.LostAndFoundHintIndex > 0;

			public LostAndFoundContext(ReportQuerySettings<T> settings)
			{
				_settings = settings;
			}

			/// <summary>
			/// Attaches only when a URL or hint state is set and both a database path and a hint
			/// index are given; the caller must DETACH "laf" when Attached is true.
			/// </summary>
			public void TryAttach(IDbConnection connection)
			{
				if (_settings.LostAndFoundUrlState == null && _settings.LostAndFoundHintState == null)
					return;

				if (_settings.LostAndFoundDbPath.IsNullOrEmpty() || _settings.LostAndFoundHintIndex == null)
					return;

				try
				{
					connection.Execute("ATTACH DATABASE @path AS laf", new { path = _settings.LostAndFoundDbPath });
					Attached = true;

					// Hint states 3 and 4 and URL state 4 use the same condition as
					// BuildPredicates, which then ignores user predicates and applies rules with a
					// "laf." prefix; both places must change together.
					if (_settings.LostAndFoundHintIndex != null &&
					    (_settings.LostAndFoundHintState == 3 ||
					     _settings.LostAndFoundHintState == 4 ||
					     _settings.LostAndFoundUrlState == 4))
					{
						// Laf/Lost report columns: drop the whole-row projection and replace
						// it with the dedicated laf columns.
						_settings.Columns.Clear();
						_settings.Columns.Add(new ExplorerColumn { PropertyName = "Url", DisplayName = "URL" });
						_settings.Columns.Add(new ExplorerColumn { PropertyName = "InternalFollowedInlinkUrlPercentile", DisplayName = "URL Rank" });
						_settings.Columns.Add(new ExplorerColumn { PropertyName = "CrawlStatus", DisplayName = "Crawl Status" });
						_settings.Columns.Add(new ExplorerColumn { PropertyName = "HttpStatus", DisplayName = "HTTP Status Code" });
						_settings.Columns.Add(new ExplorerColumn { PropertyName = "IndexableStatus", DisplayName = "Indexable Status" });
						_settings.Columns.Add(new ExplorerColumn { PropertyName = "UrlSource", DisplayName = "URL Source" });
						_settings.Columns.Add(new ExplorerColumn { PropertyName = "CrawlSource", DisplayName = "Crawl Source" });

						// A sort on rowId cannot be resolved against the laf columns, so all
						// sorting is dropped in that case.
						if (_settings.Sort.Any(s => s.Field.IndexOf("rowId", StringComparison.OrdinalIgnoreCase) > -1))
						{
							_settings.Sort.Clear();
						}
						else if (_settings.Sort.Count > 0 &&
						    !_settings.Sort[0].Field.Contains("laf.", StringComparison.OrdinalIgnoreCase) &&
						    _settings.Columns.Exists(c => c.PropertyName.Equals(_settings.Sort[0].Field, StringComparison.OrdinalIgnoreCase)))
						{
							// Only the first sort field is prefixed, and only when it names one of
							// the columns just added, so it resolves against the attached table.
							_settings.Sort[0].Field = "laf." + _settings.Sort[0].Field;
						}
					}
				}
				catch
				{
					Attached = false;
					throw;
				}
			}

			/// <summary>
			/// Appends the INNER JOIN (modes below 4) to the given SQL and returns the matching
			/// WHERE fragment, or null when nothing applies.
			/// </summary>
			public StringBuilder BuildJoinAndWhereForCount(StringBuilder sql)
			{
				if (!Attached)
					return null;

				if (IsQueryingMissingUrls)
					return BuildMissingWhere();

				BuildJoinForLaf(sql, out var lafWhere);
				return lafWhere;
			}

			public StringBuilder BuildJoinAndWhereForItems(StringBuilder sql)
			{
				if (!Attached)
					return null;

				if (IsQueryingMissingUrls)
					return BuildMissingWhere();

				// For items, the join text is appended to the items SQL, while the count path
				// appended it to the count SQL; each call returns a fresh WHERE builder.
				return BuildJoinAndWhereForCount(sql);
			}

			private StringBuilder BuildMissingWhere()
			{
				var whereClause = ObjectPools.StringBuilderPool.Get();

				if (!_settings.LostAndFoundHintIndex.HasValue)
					return whereClause;

				var hintIndex = _settings.LostAndFoundHintIndex.Value;
				// Hint flags are a packed bitset read one character at a time; SUBSTR is 1-based,
				// hence the +1. Example: hint index 13 reads character 2 (13 / 8 + 1) and tests
				// bit 5 (13 % 8), i.e. mask 32.
				var byteIndex = (hintIndex / 8) + 1;
				var bitMask = hintIndex % 8;

				whereClause.Append($"laf.CurrentWebsiteAuditCrawlId = {_settings.WebsiteAuditCrawlId} ");
				whereClause.Append("AND laf.LostAndFoundState = 4 ");
				// COALESCE turns a missing character (hint index beyond the stored string) into 0,
				// so such rows count as not flagged rather than dropping out as NULL.
				whereClause.Append($"AND (laf.PreviousTriggeredHints IS NOT NULL AND (COALESCE(unicode(SUBSTR(laf.PreviousTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) != 0) ");

				return whereClause;
			}

			private void BuildJoinForLaf(StringBuilder s, out StringBuilder whereClause)
			{
				whereClause = null;

				if (_settings.LostAndFoundHintIndex == null)
					return;

				if (_settings.LostAndFoundHintState == null && _settings.LostAndFoundUrlState == null)
					return;

				var hintIndex = _settings.LostAndFoundHintIndex.Value;
				var byteIndex = (hintIndex / 8) + 1;
				var bitMask = hintIndex % 8;

				// A hint state takes priority over a URL state when both are set; at least one is
				// non-null here because of the check above.
				var queryMode = _settings.LostAndFoundHintState == null
					? _settings.LostAndFoundUrlState.Value
					: _settings.LostAndFoundHintState.Value;

				// Mode 4 rows exist only in the attached database, so there is no UrlResource row
				// to join against; the caller selects FROM laf.LostAndFoundUrl instead.
				if (queryMode < 4)
				{
					s.Append($"INNER JOIN laf.LostAndFoundUrl laf ON laf.UriHash = u.UrlHash ");
					s.Append($"AND laf.CurrentWebsiteAuditCrawlId = {_settings.WebsiteAuditCrawlId} ");
				}

				whereClause = ObjectPools.StringBuilderPool.Get();

				// 0 = URLs flagged by this hint in both the last crawl and this crawl.
				if (queryMode == 0)
				{
					whereClause.Append($"laf.LostAndFoundState = 0 ");
					whereClause.Append($"AND (laf.PreviousTriggeredHints IS NOT NULL AND (COALESCE(unicode(SUBSTR(laf.PreviousTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) != 0) ");
					whereClause.Append($"AND (laf.CurrentTriggeredHints IS NOT NULL AND (COALESCE(unicode(SUBSTR(laf.CurrentTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) != 0) ");
					return;
				}

				// 1 = URLs that were not identified by this hint in the last crawl, but are now.
				if (queryMode == 1)
				{
					whereClause.Append($"laf.LostAndFoundState = 0 ");
					whereClause.Append($"AND (laf.PreviousTriggeredHints IS NULL OR (COALESCE(unicode(SUBSTR(laf.PreviousTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) = 0) ");
					whereClause.Append($"AND (laf.CurrentTriggeredHints IS NOT NULL AND (COALESCE(unicode(SUBSTR(laf.CurrentTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) != 0) ");
					return;
				}

				// 2 = New Pages - URL with a hint lost and found state of new item
				if (queryMode == 2)
				{
					whereClause.Append($"laf.LostAndFoundState = 2 ");
					whereClause.Append($"AND (laf.CurrentTriggeredHints IS NOT NULL AND (COALESCE(unicode(SUBSTR(laf.CurrentTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) != 0) ");
					return;
				}

				// 3 = Fixed Pages - URLs that were identified by a hint in the last crawl, but are not now
				if (queryMode == 3)
				{
					whereClause.Append($"laf.LostAndFoundState = 0 ");
					whereClause.Append($"AND (laf.PreviousTriggeredHints IS NOT NULL AND (COALESCE(unicode(SUBSTR(laf.PreviousTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) != 0) ");
					whereClause.Append($"AND (laf.CurrentTriggeredHints IS NULL OR (COALESCE(unicode(SUBSTR(laf.CurrentTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) = 0) ");
					return;
				}

				// 4 = URLs only in the lost and found database that were identified by this hint in the last crawl
				if (queryMode == 4)
				{
					whereClause.Append($"laf.LostAndFoundState = 4 ");
					whereClause.Append($"AND (laf.PreviousTriggeredHints IS NOT NULL AND (COALESCE(unicode(SUBSTR(laf.PreviousTriggeredHints, {byteIndex}, 1)), 0) & (1 << {bitMask})) != 0) ");
				}
			}
		}
	}
}
