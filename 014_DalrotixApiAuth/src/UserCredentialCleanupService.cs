/*
 * Deletes every API key, OAuth token and OAuth authorization whose subject is the given user from
 * the main database, then records a CredentialsPurged event through the injected IAuthEventSink
 * and logs the count. The three deletes run in one Execute call sharing a single transaction, and
 * the audit event is recorded only after they complete.
 */
using Dapper;
using Serilog;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth;

/// <summary>
/// Default <see cref="IUserCredentialCleanupService"/>: removes a user's API keys
/// and OAuth2 tokens / authorizations from the main database and records an
/// <see cref="AuthEventKind.CredentialsPurged"/> audit event.
/// </summary>
public sealed class UserCredentialCleanupService : IUserCredentialCleanupService
{
    private const string DeleteApiKeysSql = "DELETE FROM ApiKey WHERE SubjectId = @SubjectId;";

    private const string DeleteTokensSql = "DELETE FROM OAuthToken WHERE Subject = @SubjectId;";

    private const string DeleteAuthorizationsSql = "DELETE FROM OAuthAuthorization WHERE Subject = @SubjectId;";

    private readonly IMainDatabaseSession _mainSession;
    private readonly IAuthEventSink _eventSink;
    private readonly ILogger _logger;

    public UserCredentialCleanupService(
        IMainDatabaseSession mainSession,
        IAuthEventSink eventSink,
        ILogger logger)
    {
        _mainSession = mainSession ?? throw new ArgumentNullException(nameof(mainSession));
        _eventSink = eventSink ?? throw new ArgumentNullException(nameof(eventSink));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<UserCredentialCleanupService>();
    }

    public async ValueTask<int> DeleteAllForUserAsync(string subjectId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);

        // Returns the sum of the rows affected by the three deletes; a user with nothing stored
        // gives 0, and the event is still recorded.
        var deleted = _mainSession.Execute((connection, transaction) =>
            connection.Execute(new CommandDefinition(DeleteApiKeysSql, new
            {
                SubjectId = subjectId
            }, transaction, cancellationToken: cancellationToken)) +
            connection.Execute(new CommandDefinition(DeleteTokensSql, new
            {
                SubjectId = subjectId
            }, transaction, cancellationToken: cancellationToken)) +
            connection.Execute(new CommandDefinition(DeleteAuthorizationsSql, new
            {
                SubjectId = subjectId
            }, transaction, cancellationToken: cancellationToken)));

        // OccurredAtUtc comes from the system clock, not a TimeProvider; Transport "system" marks
        // the event as not caused by a client request.
        await _eventSink
            .RecordAsync(
                new AuthEvent(
                    AuthEventKind.CredentialsPurged,
                    subjectId,
                    CredentialId: null,
                    Transport: "system",
                    Target: "user_credentials_purged",
                    ErrorCode: null,
                    IpAddress: null,
                    UserAgent: null,
                    OccurredAtUtc: DateTimeOffset.UtcNow),
                cancellationToken)
            .ConfigureAwait(false);

        _logger.Information("Purged {CredentialCount} credentials for {SubjectId}", deleted, subjectId);

        return deleted;
    }
}
