/*
 * Counts API requests per subject, per month and per category in the ApiUsageHourly table of the
 * auth audit database, and enforces a monthly cap taken from MonthlyQuotas for the caller's
 * license tier. CheckAsync only reads the month's total across all categories, and RecordAsync
 * increments the counter and may flag the crossing of an 80% threshold. Tiers with no cap skip
 * both reading and writing. Months are keyed by a year-month string taken from UTC now.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Serilog;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth;

/// <summary>
/// Monthly request counters per subject, kept in the auth audit database through
/// an <see cref="IAuthAuditDatabaseSession"/>.
///
/// Counting is per request (one increment per call). The category is part of the
/// recorded row, while quota checks sum across all categories.
/// </summary>
public sealed class SqliteTierQuotaService : ITierQuotaService
{
    private const string SumSql = """
        SELECT COALESCE(SUM(Count), 0) FROM ApiUsageHourly WHERE SubjectId = @SubjectId AND PeriodMonth = @PeriodMonth;
        """;

    /// <summary>
    /// The first request in a month and category inserts Count 1; later ones hit the unique key
    /// conflict and add one.
    /// </summary>
    private const string UpsertSql = """
        INSERT INTO ApiUsageHourly (SubjectId, PeriodMonth, Category, Count, WarningSentAt)
        VALUES (@SubjectId, @PeriodMonth, @Category, 1, NULL)
        ON CONFLICT (SubjectId, PeriodMonth, Category) DO UPDATE SET Count = Count + 1;
        """;

    /// <summary>
    /// Stamps only the current category's row, and only if it has not been stamped yet.
    /// </summary>
    private const string MarkWarningSql = """
        UPDATE ApiUsageHourly SET WarningSentAt = @Now WHERE SubjectId = @SubjectId AND PeriodMonth = @PeriodMonth AND Category = @Category AND WarningSentAt IS NULL;
        """;

    /// <summary>
    /// Looks across every category of the month, so one stamp on any row counts as "already
    /// warned".
    /// </summary>
    private const string AnyWarningSql = """
        SELECT COUNT(*) FROM ApiUsageHourly WHERE SubjectId = @SubjectId AND PeriodMonth = @PeriodMonth AND WarningSentAt IS NOT NULL;
        """;

    private readonly IAuthAuditDatabaseSession _session;
    private readonly MonthlyQuotas _quotas;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    public SqliteTierQuotaService(
        IAuthAuditDatabaseSession session,
        IOptions<MonthlyQuotas> quotas,
        TimeProvider timeProvider,
        ILogger logger)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _quotas = (quotas ?? throw new ArgumentNullException(nameof(quotas))).Value;
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<SqliteTierQuotaService>();
    }

    public ValueTask<QuotaDecision> CheckAsync(AuthContext context, RateLimitCategory category, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A null cap means the tier is unlimited.
        var cap = _quotas.CapFor(context.License.Tier);

        if (cap is null)
        {
            return ValueTask.FromResult(QuotaDecision.Allow);
        }

        var now = _timeProvider.GetUtcNow();

        var used = _session.Query((connection, transaction) =>
            connection.ExecuteScalar<long>(
                new CommandDefinition(SumSql, new
                {
                    context.Principal.SubjectId,
                    PeriodMonth = PeriodMonth(now)
                }, transaction, cancellationToken: cancellationToken)));

        // Allowed while strictly below the cap: with a cap of 100, a total of 99 passes and a
        // total of 100 is refused.
        if (used < cap.Value)
        {
            return ValueTask.FromResult(QuotaDecision.Allow);
        }

        // The refusal reports the start of the next UTC month, when the counters for a new
        // PeriodMonth begin at zero.
        return ValueTask.FromResult(new QuotaDecision(false, false, EndOfMonthUtc(now)));
    }

    public ValueTask RecordAsync(AuthContext context, RateLimitCategory category, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        var cap = _quotas.CapFor(context.License.Tier);

        if (cap is null)
        {
            return ValueTask.CompletedTask;
        }

        // Failures are caught and logged, so recording usage cannot throw to the caller.
        try
        {
            var now = _timeProvider.GetUtcNow();
            var month = PeriodMonth(now);
            var subject = context.Principal.SubjectId;
            var categoryName = category.ToString();

            // Increment, total, warning check and stamp all run in one Execute call sharing one
            // transaction, so the total read includes this request.
            _session.Execute((connection, transaction) =>
            {
                connection.Execute(
                    new CommandDefinition(UpsertSql, new
                    {
                        SubjectId = subject,
                        PeriodMonth = month,
                        Category = categoryName
                    }, transaction, cancellationToken: cancellationToken));

                var total = connection.ExecuteScalar<long>(
                    new CommandDefinition(SumSql, new
                    {
                        SubjectId = subject,
                        PeriodMonth = month
                    }, transaction, cancellationToken: cancellationToken));

                // Mark once per month, the first time the 80% threshold is crossed.
                var alreadyWarned = connection.ExecuteScalar<long>(
                    new CommandDefinition(AnyWarningSql, new
                    {
                        SubjectId = subject,
                        PeriodMonth = month
                    }, transaction, cancellationToken: cancellationToken)) > 0;

                // Threshold example: cap 1000 gives ceil(800) = 800; cap 3 gives ceil(2.4) = 3, so
                // the stamp lands when the cap is reached.
                if (!alreadyWarned && total >= (long)Math.Ceiling(cap.Value * 0.8))
                {
                    connection.Execute(
                        new CommandDefinition(MarkWarningSql, new
                        {
                            Now = now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                            SubjectId = subject,
                            PeriodMonth = month,
                            Category = categoryName
                        }, transaction, cancellationToken: cancellationToken));
                }
            });
        }
        catch (Exception ex)
        {
            // A usage counter must never fail a request.
            _logger.Warning(ex, "Failed to record usage for {SubjectId}", context.Principal.SubjectId);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Four-digit year, hyphen, two-digit month, invariant culture; this string is the month key in
    /// every query.
    /// </summary>
    private static string PeriodMonth(DateTimeOffset now) =>
        now.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    private static DateTimeOffset EndOfMonthUtc(DateTimeOffset now)
    {
        // Midnight UTC on day 1 of the current month; AddMonths(1) then rolls December over into
        // January of the next year.
        var start = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        return start.AddMonths(1);
    }
}
