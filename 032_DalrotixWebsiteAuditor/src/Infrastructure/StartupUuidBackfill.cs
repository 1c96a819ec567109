using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Strings;
using Dalrotix.Monitoring.Logging;
using System.Text.RegularExpressions;
using Serilog;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Backfill of the UUID column on the audit and crawl tables, so every existing row
/// carries an external identifier.
///
/// Idempotent by construction: every UPDATE is scoped to rows whose Uuid is still
/// NULL or empty, so an already-identified row is never rewritten.
///
/// Audits are backfilled before crawls.
/// </summary>
public sealed class StartupUuidBackfill
{
	private const int ChunkSize = 1000;

	private readonly IMainDatabaseSession _session;
	private readonly Serilog.ILogger _logger;
	private readonly IReadOnlyList<string> _tables;

	private static readonly IReadOnlyList<string> DefaultTablesNeedingUuidBackfill =
		new[] { "WebsiteAudit", "WebsiteAuditCrawl" };

	private static readonly Regex IdentifierPattern =
		new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

	public StartupUuidBackfill(IMainDatabaseSession session, ILokiLogger logger)
		: this(session, logger, DefaultTablesNeedingUuidBackfill)
	{
	}

	internal StartupUuidBackfill(IMainDatabaseSession session, ILokiLogger logger, IReadOnlyList<string> tables)
	{
		this._session = session;
		this._logger = logger.ForContext<StartupUuidBackfill>();

		// SQL table names cannot be parameterised, so validate them up front.
		foreach (var table in tables)
		{
			if (!IdentifierPattern.IsMatch(table))
			{
				throw new ArgumentException(
					$"'{table}' is not a valid SQL identifier — must match {IdentifierPattern}.",
					nameof(tables));
			}
		}

		this._tables = tables;
	}

	public void Run(CancellationToken cancellationToken = default)
	{
		try
		{
			foreach (var table in this._tables)
			{
				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					this.BackfillTable(table, cancellationToken);
				}
				catch (OperationCanceledException)
				{
					// Cooperative shutdown — not a table failure. Propagate to the single cancellation handler below.
					throw;
				}
				catch (Exception ex)
				{
					// Log and continue with the next table.
					this._logger.Error(ex, "Backfill failed for {Table}", table);
				}
			}
		}
		catch (OperationCanceledException)
		{
			this._logger.Information("Backfill cancelled before completion");
		}
	}

	private void BackfillTable(string table, CancellationToken cancellationToken)
	{
		var quoted = QuoteIdentifier(table);

		// Existence check: bail out early when nothing needs backfilling.
		var existsSql = $"SELECT EXISTS(SELECT 1 FROM {quoted} WHERE Uuid IS NULL OR Uuid = '' LIMIT 1)";
		var selectSql = $"SELECT Id FROM {quoted} WHERE Uuid IS NULL OR Uuid = '' LIMIT @Limit";
		var updateSql = $"UPDATE {quoted} SET Uuid = @Uuid WHERE Id = @Id";

		var totalUpdated = this._session.Execute(
			(connection, transaction) =>
			{
				if (!AnyBlankUuid(connection, transaction, existsSql))
				{
					return 0;
				}

				var updatedTotal = 0;

				while (true)
				{
					// Cooperative cancellation between chunks — a partial backfill is itself idempotent.
					cancellationToken.ThrowIfCancellationRequested();

					var ids = connection
						.Query<long>(selectSql, new { Limit = ChunkSize }, transaction: transaction)
						.AsList();

					if (ids.Count == 0)
					{
						break;
					}

					// Re-check cancellation between the SELECT and UPDATE so we never write a chunk after a shutdown request landed.
					cancellationToken.ThrowIfCancellationRequested();

					var parameters = new List<UuidAssignment>(ids.Count);
					foreach (var id in ids)
					{
						parameters.Add(new UuidAssignment { Id = id, Uuid = UuidFactory.NewNoHyphens() });
					}

					connection.Execute(updateSql, parameters, transaction: transaction);
					updatedTotal += ids.Count;
				}

				return updatedTotal;
			});

		if (totalUpdated > 0)
		{
			this._logger.Information("Backfilled {Count} {Table} rows with Uuid", totalUpdated, table);
		}
	}

	/// <summary>True when at least one row in the table still has a blank Uuid.</summary>
	private static bool AnyBlankUuid(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction, string existsSql)
	{
		var flag = connection.ExecuteScalar<long>(existsSql, transaction: transaction);
		return flag == 1L;
	}

	/// <summary>Wraps the validated identifier in square-bracket delimiters for interpolation into raw SQL.</summary>
	private static string QuoteIdentifier(string identifier)
	{
		if (!IdentifierPattern.IsMatch(identifier))
		{
			throw new ArgumentException(
				$"'{identifier}' is not a valid SQL identifier — must match {IdentifierPattern}.",
				nameof(identifier));
		}

		return $"[{identifier}]";
	}

	private sealed class UuidAssignment
	{
		public long Id { get; init; }

		public string Uuid { get; init; } = string.Empty;
	}
}
