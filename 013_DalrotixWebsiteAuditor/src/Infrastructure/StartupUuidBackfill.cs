using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using Dalrotix.Common.Strings;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// Ensures every row of the UUID-bearing tables has a non-empty <c>Uuid</c>.
/// </summary>
/// <remarks>
/// <para>
/// An <c>EXISTS</c> probe against <c>WHERE Uuid IS NULL OR Uuid = ''</c> returns early
/// when a table is fully populated, so the backfill is safe to re-run on every startup.
/// Blank rows are then assigned UUIDs in chunks.
/// </para>
/// <para>
/// UUIDs are written via the shared <see cref="UuidFactory.NewNoHyphens"/> helper.
/// </para>
/// </remarks>
public sealed class StartupUuidBackfill
{
  /// <summary>
  /// Upper bound on rows fetched and updated per round of the backfill loop.
  /// </summary>
  private const int ChunkSize = 1000;

  private static readonly IReadOnlyList<string> DefaultTablesNeedingUuidBackfill = new[]
  {
    "WebsiteAudit",
    "WebsiteAuditCrawl",
  };

  private static readonly Regex IdentifierPattern = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

  private readonly IMainDatabaseSession _session;
  private readonly ILokiLogger _logger;
  private readonly IReadOnlyList<string> _tables;

  public StartupUuidBackfill(
    IMainDatabaseSession session,
    ILokiLogger logger)
    : this(session, logger, DefaultTablesNeedingUuidBackfill)
  {
  }

  /// <param name="tables">
  /// SQL identifiers (table names) moved straight into SQL text for Dapper, so they
  /// are validated to match <see cref="IdentifierPattern"/> and bracket-quoted
  /// before interpolation.
  /// </param>
  internal StartupUuidBackfill(
    IMainDatabaseSession session,
    ILokiLogger logger,
    IReadOnlyList<string> tables)
  {
    _session = session;
    _logger = logger;

    // Validated once here so a bad table name fails at construction rather than on first run.
    foreach (var table in tables)
      if (!IdentifierPattern.IsMatch(table))
        throw new ArgumentException($"'{table}' is not a valid SQL identifier — must match {IdentifierPattern}.", nameof(tables));

    _tables = tables;
  }

  public void Run(CancellationToken cancellationToken = default)
  {
    try
    {
      foreach (var table in _tables)
      {
        // Cancellation is only checked between tables here; within a table it is checked per
        // chunk.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
          BackfillTable(table, cancellationToken);
        }
        catch (OperationCanceledException)
        {
          // Rethrown so the outer handler ends the whole run instead of moving to the next table.
          throw;
        }
        catch (Exception ex)
        {
          // A failure in one table is logged and the remaining tables are still processed.
          _logger.Error(ex, "[StartupUuidBackfill] Backfill failed for {Table}", table);
        }
      }
    }
    catch (OperationCanceledException)
    {
      _logger.Information("[StartupUuidBackfill] Backfill cancelled before completion");
    }
  }

  private void BackfillTable(string table, CancellationToken cancellationToken)
  {
    var quoted = QuoteIdentifier(table);

    var existsSql = "SELECT EXISTS(SELECT 1 FROM " + quoted + " WHERE Uuid IS NULL OR Uuid = '' LIMIT 1)";

    var selectSql = "SELECT Id FROM " + quoted + " " +
      "WHERE Uuid IS NULL OR Uuid = '' " +
      "LIMIT @Limit";

    var updateSql = "UPDATE " + quoted + " SET Uuid = @Uuid WHERE Id = @Id";

    // The probe and every chunk run inside one session call, so they share one connection and
    // transaction.
    var assigned = _session.Execute((connection, transaction) =>
    {
      if (!AnyBlankUuid(connection, transaction, existsSql))
        return 0;

      var total = 0;

      // Terminates because each update fills the rows just selected, so the next select finds
      // fewer blanks; with 2500 blank rows the loop runs chunks of 1000, 1000, 500, then an empty
      // select.
      while (true)
      {
        cancellationToken.ThrowIfCancellationRequested();

        var ids = connection.Query<long>(selectSql, new { Limit = ChunkSize }, transaction).AsList();

        if (ids.Count == 0)
          break;

        // Checked again after the select so no UUIDs are generated for a chunk that would be
        // abandoned.
        cancellationToken.ThrowIfCancellationRequested();

        var assignments = new List<UuidAssignment>(ids.Count);

        foreach (var id in ids)
          assignments.Add(new UuidAssignment { Id = id, Uuid = UuidFactory.NewNoHyphens() });

        connection.Execute(updateSql, assignments, transaction);
        total += ids.Count;
      }

      return total;
    });

    if (assigned > 0)
      _logger.Information("[StartupUuidBackfill] Backfilled {Count} {Table} rows with Uuid", assigned, table);
  }

  private static bool AnyBlankUuid(IDbConnection connection, IDbTransaction transaction, string existsSql)
  {
    // The probe yields 1 or 0 as an integer, so equality with 1 is the only truth test.
    return connection.ExecuteScalar<long>(existsSql, transaction: transaction) == 1L;
  }

  private static string QuoteIdentifier(string identifier)
  {
    // Rechecked here because this is the point where the name is spliced into SQL text.
    if (!IdentifierPattern.IsMatch(identifier))
      throw new ArgumentException($"'{identifier}' is not a valid SQL identifier — must match {IdentifierPattern}.", nameof(identifier));

    return "[" + identifier + "]";
  }

  private sealed class UuidAssignment
  {
    public long Id { get; init; }
    public string Uuid { get; init; } = string.Empty;
  }
}
