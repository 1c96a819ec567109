using Dapper;
using Serilog;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth;

/// <summary>
/// Persists auth events to the SQLite audit database through a
/// <see cref="IAuthAuditDatabaseSession"/>.
///
/// Request, trace and span ids are stored only when well-formed, so an audit row
/// can be matched to the request that produced it. Failures here are logged and
/// never fail the request itself.
/// </summary>
public sealed class SqliteAuthEventSink : IAuthEventSink
{
    private const string InsertSql = """
        INSERT INTO AuthAuditLog (Kind, SubjectId, CredentialId, Transport, Target, ErrorCode, IpAddress, UserAgent, OccurredAtUtc, RequestId, TraceId, SpanId)
        VALUES (@Kind, @SubjectId, @CredentialId, @Transport, @Target, @ErrorCode, @IpAddress, @UserAgent, @OccurredAtUtc, @RequestId, @TraceId, @SpanId);
        """;

    private readonly IAuthAuditDatabaseSession _session;
    private readonly ILogger _logger;

    public SqliteAuthEventSink(IAuthAuditDatabaseSession session, ILogger logger)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<SqliteAuthEventSink>();
    }

    /// <summary>
    /// Returns <paramref name="value"/> only if it is a well-formed, non-zero
    /// lowercase hex string of the expected length; otherwise NULL. Foreign or
    /// attacker-supplied ids are never written into the audit table verbatim.
    /// </summary>
    private static string? ValidHex(string? value, int length) =>
        value is not null
        && value.Length == length
        && value.Any(c => c != '0')
        && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
            ? value : null;

    /// <summary>
    /// Always completes successfully: both a database exception and a write of other than one row
    /// are only logged.
    /// </summary>
    public ValueTask RecordAsync(AuthEvent authEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authEvent);

        try
        {
            var inserted = _session.Execute((connection, transaction) =>
                connection.Execute(
                    new CommandDefinition(InsertSql, new
                    {
                        Kind = authEvent.Kind.ToString(),
                        RequestId = Dalrotix.Monitoring.CorrelationId.RequestCorrelationContext.IsValid(authEvent.RequestId) ? authEvent.RequestId : null,
                        TraceId = ValidHex(authEvent.TraceId, 32),
                        SpanId = ValidHex(authEvent.SpanId, 16),
                        authEvent.SubjectId,
                        authEvent.CredentialId,
                        authEvent.Transport,
                        authEvent.Target,
                        authEvent.ErrorCode,
                        authEvent.IpAddress,
                        authEvent.UserAgent,
                        OccurredAtUtc = authEvent.OccurredAtUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                    }, transaction, cancellationToken: cancellationToken)));

            if (inserted != 1)
            {
                _logger.Warning("Auth audit write did not persist a row for {Kind} {SubjectId}", authEvent.Kind, authEvent.SubjectId);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to record auth event {Kind} {SubjectId}", authEvent.Kind, authEvent.SubjectId);
        }

        return ValueTask.CompletedTask;
    }
}
