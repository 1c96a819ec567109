/*
 * Runs caller-supplied SQL text against an audit database session and returns the outcome as
 * QueryResults or ExecuteResults. Each of the four methods hands a delegate to the session's Query
 * method, which supplies the connection and transaction. Inside the delegate, empty text is
 * rejected, the rest is trimmed and passed through RawSqlQueryValidator with default options, and
 * only the ValidatedSql it produces is run. Query overloads read rows through Dapper and flatten
 * them to a grid of strings, while Execute overloads run the statement in the supplied transaction
 * and then commit or roll back. The overloads for the two session interfaces are nearly identical:
 * only process-session queries get a row cap, and only the process-session Execute writes no log
 * entries.
 */
using System;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;


namespace Dalrotix.Core.Data;




/// <summary>
/// Main query builder class providing SQL query and execution capabilities
/// for Dalrotix audit databases. Handles SQL validation and result processing.
/// </summary>
public static class QueryBuilder
{



	/// <summary>
	/// Execute a validated SELECT query and return the results
	/// </summary>
	public static QueryResults Query(IMainDatabaseSession databaseSession, string sql,  ILogger logger)
	{
		// All work happens inside this delegate, which the session invokes with its connection and
		// transaction; the transaction argument goes unused in this query path.
		return databaseSession.Query(new Func<System.Data.IDbConnection, System.Data.IDbTransaction?, QueryResults>((connection, transaction) =>
		{
			var returnResult = new QueryResults();
			// The data source is read only for log messages; a null connection string is parsed as
			// empty, which gives an empty data source rather than an exception.
			var dataSource = new SqliteConnectionStringBuilder(databaseSession.ConnectionString ?? string.Empty).DataSource;

			// Input rejected by IsNullOrEmpty fails early with a fixed message, before any
			// validator is built, and leaves Columns and Items untouched.
			if (sql.IsNullOrEmpty())
			{
				logger.Warning("SQL query is null or empty for {DataSource}", dataSource);
				returnResult.Success = false;
				returnResult.Error = "No SQL specified!";
				return returnResult;
			}

			// Validation runs on the trimmed text and sits outside the try block below, so only
			// execution and row conversion are turned into failure results; a rejected statement
			// returns the validator's own error message.
			var validator = new RawSqlQueryValidator(logger, RawSqlQueryValidatorOptions.Default);
			var validationResult = validator.Validate(sql.Trim());

			if (!validationResult.IsValid)
			{
				logger.Warning("SQL sanitization failed for {DataSource}: {ErrorMessage}",
					dataSource, validationResult.ErrorMessage);
				returnResult.Success = false;
				returnResult.Error = validationResult.ErrorMessage;
				return returnResult;
			}

			try
			{
				// Only the validator's output is sent to the database, never the raw input.
				var finalSql = validationResult.ValidatedSql;
				// Dapper's untyped Query yields one dynamic row per result row, and AsList
				// materialises them all before conversion starts.
				var queryResults = (connection.Query(finalSql)).AsList();

				if (queryResults.Count > 0)
				{
					// Dapper's dynamic rows expose their columns as IDictionary<string, object>,
					// so the first row's keys can serve as headers; this branch is taken only if
					// the first row is of some other type.
					if (queryResults[0] is not System.Collections.Generic.IDictionary<string, object> headers)
					{
						logger.Error("No headers found in query results for {DataSource}", dataSource);
						returnResult.Success = false;
						returnResult.Error = "No headers found!";
						return returnResult;
					}

					// Column order follows the first row's key order, and each row below is read
					// in its own key order.
					returnResult.Columns = headers.Select(p => p.Key).ToList();
					returnResult.Items = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

					for (int i = 0; i < queryResults.Count; i++)
					{
						var result = queryResults[i];
						var results = new System.Collections.Generic.List<string>();
						var d = result as System.Collections.Generic.IDictionary<string, object>;
						foreach (var s in d!.Keys)
						{
							var item = d[s];
							// A database NULL arrives here as null and is shown as the text "Not
							// Set", so it stays distinct from an empty string; for example, a row
							// with url 'a' and title NULL becomes ["a", "Not Set"].
							if (item == null)
							{
								results.Add("Not Set");
							}
							else
							{
								results.Add(item.ToString() ?? string.Empty);
							}
						}

						returnResult.Items.Add(results);
					}
				}

				// Success is set even when no rows came back; in that case Columns and Items keep
				// whatever a new QueryResults starts with.
				returnResult.Success = true;
				logger.Information("Query execution completed successfully");
			}
			catch (Exception exception)
			{
				// Any database or conversion error becomes a failure result carrying the exception
				// message instead of propagating to the caller.
				logger.Warning(exception, "Query execution failed for {DataSource}", dataSource);
				returnResult.Success = false;
				returnResult.Error = exception.Message;
			}

			return returnResult;
		}));
	}

	/// <summary>
	/// Execute a validated SELECT query and return the results (limited to 2000 rows when no LIMIT is given)
	/// </summary>
	public static QueryResults Query(IProcessDatabaseSession databaseSession, string sql, ILogger logger)
	{
		// Follows the same flow as the main-session overload, except that a row cap may be
		// appended before execution.
		return databaseSession.Query(new Func<System.Data.IDbConnection, System.Data.IDbTransaction?, QueryResults>((connection, transaction) =>
		{
			var returnResult = new QueryResults();
			var dataSource = new SqliteConnectionStringBuilder(databaseSession.ConnectionString ?? string.Empty).DataSource;

			if (sql.IsNullOrEmpty())
			{
				logger.Warning("SQL query is null or empty for {DataSource}", dataSource);
				returnResult.Success = false;
				returnResult.Error = "No SQL specified!";
				return returnResult;
			}

			var validator = new RawSqlQueryValidator(logger, RawSqlQueryValidatorOptions.Default);
			var validationResult = validator.Validate(sql.Trim());

			if (!validationResult.IsValid)
			{
				logger.Warning("SQL sanitization failed for {DataSource}: {ErrorMessage}",
					dataSource, validationResult.ErrorMessage);
				returnResult.Success = false;
				returnResult.Error = validationResult.ErrorMessage;
				return returnResult;
			}

			try
			{
				var finalSql = validationResult.ValidatedSql;
				// A plain text check: "SELECT " anywhere, even in a subquery or string literal,
				// adds the cap, and "LIMIT " anywhere, even inside a subquery, suppresses it.
				// Example: "SELECT * FROM pages" runs as "SELECT * FROM pages" followed by "LIMIT 2000" on a new line.
				if (finalSql.Contains("SELECT ", StringComparison.OrdinalIgnoreCase) && !finalSql.Contains("LIMIT ", StringComparison.OrdinalIgnoreCase)) 
				{
					// Trailing semicolons are dropped and the cap goes on its own line, so a
					// trailing line comment does not swallow it.
					finalSql = finalSql.TrimEnd().TrimEnd(';', ' ', '\t', '\r', '\n') + "\nLIMIT 2000";
				}

				// Runs the possibly capped text, so the grid built below holds at most 2000 rows
				// whenever the cap was added.
				var queryResults = (connection.Query(finalSql)).AsList();

				if (queryResults.Count > 0)
				{
					if (queryResults[0] is not System.Collections.Generic.IDictionary<string, object> headers)
					{
						logger.Error("No headers found in query results for {DataSource}", dataSource);
						returnResult.Success = false;
						returnResult.Error = "No headers found!";
						return returnResult;
					}

					returnResult.Columns = headers.Select(p => p.Key).ToList();
					returnResult.Items = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

					for (int i = 0; i < queryResults.Count; i++)
					{
						var result = queryResults[i];
						var results = new System.Collections.Generic.List<string>();
						var d = result as System.Collections.Generic.IDictionary<string, object>;
						foreach (var s in d!.Keys)
						{
							var item = d[s];
							if (item == null)
							{
								results.Add("Not Set");
							}
							else
							{
								results.Add(item.ToString() ?? string.Empty);
							}
						}

						returnResult.Items.Add(results);
					}
				}

				returnResult.Success = true;
				logger.Information("Query execution completed successfully");
			}
			catch (Exception exception)
			{
				logger.Warning(exception, "Query execution failed for {DataSource}", dataSource);
				returnResult.Success = false;
				returnResult.Error = exception.Message;
			}

			return returnResult;
		}));
	}

	/// <summary>
	/// Executes a validated SQL statement and returns execution results, including rows affected and any exceptions encountered.
	/// Protects against dangerous operations.
	/// </summary>
	public static ExecuteResults Execute(IMainDatabaseSession databaseSession, string sql, ILogger logger)
	{
		// This delegate takes a non-nullable transaction, because the statement runs inside it and
		// is then committed or rolled back explicitly.
		return databaseSession.Query(new Func<System.Data.IDbConnection, System.Data.IDbTransaction, ExecuteResults>((connection, transaction) =>
		{
			var returnResult = new ExecuteResults();
			var dataSource = new SqliteConnectionStringBuilder(databaseSession.ConnectionString ?? string.Empty).DataSource;

			if (sql.IsNullOrEmpty())
			{
				logger.Error("SQL query is null or empty for {DataSource}", dataSource);
				returnResult.Success = false;
				returnResult.Error = "No SQL specified!";
				return returnResult;
			}

			var validator = new RawSqlQueryValidator(logger, RawSqlQueryValidatorOptions.Default);
			var validationResult = validator.Validate(sql.Trim());

			if (!validationResult.IsValid)
			{
				logger.Warning("SQL sanitization failed for {DataSource}: {ErrorMessage}",
					dataSource, validationResult.ErrorMessage);
				returnResult.Success = false;
				returnResult.Error = validationResult.ErrorMessage;
				return returnResult;
			}

			try
			{
				var finalSql = validationResult.ValidatedSql;
				// The statement runs within the session's transaction, and RowsAffected is stored
				// only after Commit returns without throwing.
				var rowsAffected = connection.Execute(finalSql, null, transaction);
				transaction.Commit();

				returnResult.Success = true;
				returnResult.RowsAffected = rowsAffected;

				logger.Information("SQL execution completed successfully, rows affected: {RowsAffected}", rowsAffected);
			}
			catch (Exception exception)
			{
				// Rollback discards the statement's changes, and the exception message then
				// becomes the result's Error.
				transaction.Rollback();
				logger.Error(exception, "SQL execution failed for {DataSource}", dataSource);
				returnResult.Success = false;
				returnResult.Error = exception.Message;
			}

			return returnResult;
		}));
	}

	/// <summary>
	/// Executes a validated SQL statement and returns execution results, including rows affected and any exceptions encountered.
	/// Protects against dangerous operations.
	/// </summary>
	public static ExecuteResults Execute(IProcessDatabaseSession databaseSession, string sql, ILogger logger)
	{
		// Behaves like the main-session Execute overload but writes no log entries, including on
		// validation and execution failures.
		return databaseSession.Query(new Func<System.Data.IDbConnection, System.Data.IDbTransaction, ExecuteResults>((connection, transaction) =>
		{
			var returnResult = new ExecuteResults();

			if (sql.IsNullOrEmpty())
			{
				returnResult.Success = false;
				returnResult.Error = "No SQL specified!";
				return returnResult;
			}

			var validator = new RawSqlQueryValidator(logger, RawSqlQueryValidatorOptions.Default);
			var validationResult = validator.Validate(sql.Trim());

			if (!validationResult.IsValid)
			{
				returnResult.Success = false;
				returnResult.Error = validationResult.ErrorMessage;
				return returnResult;
			}

			try
			{
				var finalSql = validationResult.ValidatedSql;
				var rowsAffected = connection.Execute(finalSql, null, transaction);
				transaction.Commit();

				returnResult.Success = true;
				returnResult.RowsAffected = rowsAffected;
			}
			catch (Exception exception)
			{
				transaction.Rollback();
				returnResult.Success = false;
				returnResult.Error = exception.Message;
			}

			return returnResult;
		}));
	}
}
