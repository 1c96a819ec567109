/*
 * Records one call against a subject's quota period and reports whether the allowance is now
 * exceeded. CountCallAsync formats the period and the current time as text, resolves the main
 * database session from a new scope, and runs ReadNewCount through it; ReadNewCount's single
 * command both increments and returns the row's count.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Abstractions.Security.RateLimiting;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Counts consumption in the shared main database's <c>QuotaUsage</c> table, upserting and reading the count back in one transaction so concurrent increments serialize.
/// </summary>
public sealed class SqliteQuotaStore : IQuotaStore
{
    /// <summary>
    /// The first call for a subject and period inserts Count 1, and each later call adds 1. The
    /// SELECT returns the updated total as the scalar.
    /// </summary>
    private const string UpsertAndReadSql = """
        INSERT INTO QuotaUsage (SubjectId, PeriodStart, Count, UpdatedAt)
        VALUES (@SubjectId, @PeriodStart, 1, @UpdatedAt)
        ON CONFLICT(SubjectId, PeriodStart) DO UPDATE SET
            Count = Count + 1,
            UpdatedAt = excluded.UpdatedAt;
        SELECT Count FROM QuotaUsage WHERE SubjectId = @SubjectId AND PeriodStart = @PeriodStart;
        """;

    private readonly IServiceScopeFactory _scopeFactory;

    public SqliteQuotaStore(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    /// <inheritdoc />
    public ValueTask<QuotaUsageResult> CountCallAsync(
        string subjectId,
        DateTimeOffset periodStart,
        long allowance,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        cancellationToken.ThrowIfCancellationRequested();

        // Period starts are stored as round-trip text, so the same instant written with a
        // different offset produces a different key.
        var period = periodStart.ToString("O", CultureInfo.InvariantCulture);
        var now = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // The session exists only for this call, and the scope disposes it when the method
        // returns.
        using var scope = _scopeFactory.CreateScope();
        var session = scope.ServiceProvider.GetRequiredService<IMainDatabaseSession>();

        var newCount = session.Execute(
            (connection, transaction) => ReadNewCount(connection, transaction, subjectId, period, now));

        // An allowance of 0 or less never flags. With an allowance of 100, a count of 100 passes
        // and a count of 101 is exceeded.
        var exceeded = allowance > 0 && newCount > allowance;

        return ValueTask.FromResult(new QuotaUsageResult(newCount, allowance, exceeded));
    }

    private static long ReadNewCount(
        IDbConnection connection,
        IDbTransaction transaction,
        string subjectId,
        string period,
        string now)
    {
        var command = new CommandDefinition(
            UpsertAndReadSql,
            new { SubjectId = subjectId, PeriodStart = period, UpdatedAt = now },
            transaction);

        return connection.ExecuteScalar<long>(command);
    }
}
