using System;
using System.Data;
using System.Linq;
using Dapper;
using Serilog;
using Dalrotix.Monitoring.CorrelationId;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Monitoring;

/// <summary>
/// Optional operation-attribution persistence.  The database remains the owner of audit lifetime.
/// Context and attempt observability must not roll back or mask a completed audit, so callers use
/// the individual probe operations directly and this store catches persistence faults.
/// </summary>
public sealed class OperationTelemetryContextStore(IMainDatabaseSession session, ILogger logger)
{
    /// <summary>
    /// Succeeds only when a row for the run exists afterwards, whether this call inserted it or an
    /// earlier one did. An invalid context or any fault returns false.
    /// </summary>
    public bool TryWrite(OperationTelemetryContext context)
        => IsValid(context) && Run("write", () => session.Execute((connection, transaction) => Attempt(() =>
        {
            connection.Execute(
                """
                INSERT INTO OperationTelemetryContext
                    (RunId, AuditUuid, RequestId, TraceId, SpanId, TraceFlags, ActorId, ActorNamespace, TenantId, CreatedAtUnixMilliseconds)
                SELECT @RunId, @AuditUuid, @RequestId, @TraceId, @SpanId, @TraceFlags, @ActorId, @ActorNamespace, @TenantId, @CreatedAtUnixMilliseconds
                WHERE EXISTS (SELECT 1 FROM WebsiteAuditCrawl WHERE Uuid = @RunId)
                ON CONFLICT(RunId) DO NOTHING;
                """, context, transaction, commandTimeout: 1);
            // Re-read inside the same transaction, because ON CONFLICT DO NOTHING and the
            // missing-audit guard both affect zero rows without raising.
            return connection.ExecuteScalar<bool>(
                "SELECT EXISTS(SELECT 1 FROM OperationTelemetryContext WHERE RunId = @RunId)",
                new { RunId = context.RunId }, transaction, commandTimeout: 1);
        }))) is { Value: true };

    /// <summary>
    /// Writes the attribution context inside an already-owned audit write transaction.  The caller remains
    /// responsible for commit/rollback; a malformed context, invalid audit identity, or a persistence fault
    /// has no effect on the audit and cannot re-enter request-serving multiplexed connections.
    /// </summary>
    public static void WriteAccepted(IDbConnection connection, IDbTransaction transaction, OperationTelemetryContext context, ILogger logger)
    {
        // An invalid context is dropped silently, so the caller's transaction stays untouched.
        if (!IsValid(context)) return;
        try
        {
            Savepoint(connection, transaction, "SAVEPOINT operation_telemetry");
            // The insert is skipped when no WebsiteAuditCrawl row has this Uuid, so attribution
            // never outlives or precedes its audit.
            connection.Execute(
                """
                INSERT INTO OperationTelemetryContext
                (RunId, AuditUuid, RequestId, TraceId, SpanId, TraceFlags, ActorId, ActorNamespace, TenantId, CreatedAtUnixMilliseconds)
                SELECT @RunId, @AuditUuid, @RequestId, @TraceId, @SpanId, @TraceFlags, @ActorId, @ActorNamespace, @TenantId, @CreatedAtUnixMilliseconds
                WHERE EXISTS (SELECT 1 FROM WebsiteAuditCrawl WHERE Uuid = @RunId)
                ON CONFLICT(RunId) DO NOTHING;
                """, context, transaction, commandTimeout: 1);
            Savepoint(connection, transaction, "RELEASE SAVEPOINT operation_telemetry");
        }
        catch (Exception) { RollbackToSavepoint(connection, transaction); Warn(logger, "write"); }
    }

    /// <summary>Atomically records a valid run's next durable operation with its assigned attempt number.</summary>
    public OperationTelemetryAttempt? BeginAttempt(string runId)
        => IsHex(runId, 32) ? Run("attempt", () => session.Execute(
            (connection, transaction) => Attempt(() => connection.QuerySingleOrDefault<OperationTelemetryAttempt>(
                """
                INSERT INTO OperationTelemetryAttempt (AttemptId, RunId, AttemptNumber, StartedAtUnixMilliseconds)
                SELECT @AttemptId, @runId,
                    COALESCE((SELECT MAX(AttemptNumber) FROM OperationTelemetryAttempt WHERE RunId = @runId), 0) + 1,
                    @Started
                WHERE EXISTS (SELECT 1 FROM WebsiteAuditCrawl WHERE Uuid = @runId)
                RETURNING AttemptId, RunId, AttemptNumber;
                """, new { AttemptId = Guid.NewGuid().ToString("N"), runId, Started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, transaction, commandTimeout: 1)))) is { Value: { } value } ? value : null : null;

    /// <summary>Returns a valid persisted row without interpreting it as an execution plan.</summary>
    public OperationTelemetryContext? Read(string runId)
    {
        // Run ids must be 32 lowercase hex characters and not all zeros, so malformed input never
        // reaches the database.
        if (!IsHex(runId, 32)) return null;
        // Reads through the query path rather than Execute, so no write transaction is opened.
        var value = Run("read", () => ((IDatabaseSession)session).Query(
            (connection, transaction) => Attempt(() => connection.QuerySingleOrDefault<OperationTelemetryContext>("SELECT * FROM OperationTelemetryContext WHERE RunId = @runId", new { runId }, transaction, commandTimeout: 1)))) is { Value: { } context } ? context : null;
        // Stored rows are validated again, so a row that no longer passes IsValid reads as absent.
        return value is not null && IsValid(value) ? value : null;
    }

    /// <summary>Removes best-effort attribution for an exact run after its owning audit was deleted; best-effort, never throws.</summary>
    public bool Delete(string runId)
        => IsHex(runId, 32) && Run("delete", () => session.Execute(
            (connection, transaction) => Attempt(() => connection.Execute(
                """
                DELETE FROM OperationTelemetryContext WHERE RunId = @runId
                AND NOT EXISTS (SELECT 1 FROM WebsiteAuditCrawl WHERE Uuid = @runId)
                """, new { runId }, transaction, commandTimeout: 1) > 0))) is { Value: true };

    /// <summary>
    /// Deletes assembled telemetry rows whose owning database-local audit is missing.
    /// Context cleanup runs last so post-processing can use the context as an attribution guard.
    /// Best-effort: cleanup failure must not affect deletion of the underlying run.
    /// </summary>
    public static void CleanupDeletedRuns(IDbConnection connection, IDbTransaction? transaction, ILogger logger)
    {
        // The two deletes are wrapped separately, so a failed attempt cleanup still lets context
        // cleanup run.
        try
        {
            Savepoint(connection, transaction, "SAVEPOINT operation_telemetry");
            connection.Execute(
                """
                DELETE FROM OperationTelemetryAttempt WHERE NOT EXISTS (SELECT 1 FROM WebsiteAuditCrawl WHERE Uuid = RunId)
                """,
                transaction: transaction, commandTimeout: 1);
            Savepoint(connection, transaction, "RELEASE SAVEPOINT operation_telemetry");
        }
        catch (Exception) { RollbackToSavepoint(connection, transaction); Warn(logger, "attempt cleanup"); }

        // Context rows are removed last, as the summary explains, so attribution stays available
        // while attempts are cleaned.
        try
        {
            Savepoint(connection, transaction, "SAVEPOINT operation_telemetry");
            connection.Execute(
                """
                DELETE FROM OperationTelemetryContext WHERE NOT EXISTS (SELECT 1 FROM WebsiteAuditCrawl WHERE Uuid = RunId)
                """,
                transaction: transaction, commandTimeout: 1);
            Savepoint(connection, transaction, "RELEASE SAVEPOINT operation_telemetry");
        }
        catch (Exception) { RollbackToSavepoint(connection, transaction); Warn(logger, "cleanup"); }
    }

    // Savepoints are only used inside a caller-owned transaction, so a failed statement stays local.
    private static void Savepoint(IDbConnection connection, IDbTransaction? transaction, string command)
    {
        if (transaction is not null) connection.Execute(command, transaction: transaction);
    }

    private static void RollbackToSavepoint(IDbConnection connection, IDbTransaction? transaction)
    {
        try
        {
            Savepoint(connection, transaction, "ROLLBACK TO SAVEPOINT operation_telemetry");
            Savepoint(connection, transaction, "RELEASE SAVEPOINT operation_telemetry");
        }
        catch (Exception) { }
    }

    // Optional telemetry must not change an otherwise successful audit operation.
    private Result<T>? Run<T>(string operation, Func<Result<T>?> action)
    {
        // A null Result from Attempt and a thrown exception both log a warning and return null. A
        // Result holding false or null is still returned as-is.
        try { if (action() is { } value) return value; }
        catch (Exception) { }
        Warn(logger, operation);
        return null;
    }

    /// <summary>
    /// The Result wrapper tells a faulted action (null) apart from one that legitimately returned
    /// null or false.
    /// </summary>
    private static Result<T>? Attempt<T>(Func<T> action)
    {
        try { return new Result<T>(action()); }
        catch (Exception) { return null; }
    }

    private static void Warn(ILogger target, string operation)
    {
        // Logging faults are swallowed as well, so telemetry can never throw into the caller.
        try { target.Warning("Optional operation telemetry persistence unavailable during {Operation}", operation); }
        catch (Exception) { }
    }

    /// <summary>
    /// Trace fields are all-or-nothing: either all empty with flags 0, or a 32-hex trace id, a
    /// 16-hex span id and flags 0 or 1. An actor needs a known namespace, and "cloud-tenant-user"
    /// additionally requires a TenantId.
    /// </summary>
    private static bool IsValid(OperationTelemetryContext? value)
        => value is not null && IsHex(value.RunId, 32)
        && (value.AuditUuid is null || IsHex(value.AuditUuid, 32))
        && (value.RequestId is null || RequestCorrelationContext.IsValid(value.RequestId))
        && (value is { TraceId: null, SpanId: null, TraceFlags: 0 } || (IsHex(value.TraceId, 32) && IsHex(value.SpanId, 16) && value.TraceFlags is 0 or 1))
        && (value is { ActorId: null, ActorNamespace: null } || (IsIdentifier(value.ActorId) && value.ActorNamespace is "management" or "cloud-tenant-user" or "management-admin" or "feature-flags-operator" or "infra-operator"))
        && (value.TenantId is null || IsIdentifier(value.TenantId)) && (value.ActorNamespace != "cloud-tenant-user" || value.TenantId != null)
        && value.CreatedAtUnixMilliseconds > 0 && value.CreatedAtUnixMilliseconds <= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    /// <summary>
    /// 1 to 128 characters of letters, digits, ':', '_' or '-', where a lone "-" is rejected.
    /// </summary>
    private static bool IsIdentifier(string? value) => value is { Length: >= 1 and <= 128 } and not "-" && value.All(static c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or ':' or '_' or '-');

    /// <summary>
    /// Lowercase only; an all-zero value is rejected, so "000…0" is never accepted as an id.
    /// </summary>
    private static bool IsHex(string? value, int length) => value?.Length == length && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f') && value.Any(static c => c != '0');

    private sealed record Result<T>(T Value);
}

public sealed record OperationTelemetryAttempt(string AttemptId, string RunId, long AttemptNumber);
