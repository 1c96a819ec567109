namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>How a relay-token exchange resolved — each outcome drives a different caller
/// reaction.</summary>
public enum RelayTokenFetchOutcome
{
    /// <summary>
    /// Only Success ever carries a ticket; the other three always carry null.
    /// </summary>
    Success,
    /// <summary>
    /// Terminal: the installation credential itself was refused by a marked 401.
    /// </summary>
    CredentialRejected,
    /// <summary>
    /// Terminal: a 403 from the backend.
    /// </summary>
    AuthorizationDenied,
    /// <summary>
    /// Non-terminal: the enrollment is kept and the exchange can be retried.
    /// </summary>
    TransientFailure
}

/// <summary>
/// The result of a single relay-token exchange.
/// </summary>
/// <remarks>
/// For a successful exchange both the bearer <c>token</c> and the 32-character
/// <c>relayInstallationId</c> are present.
/// </remarks>
public sealed record RelayTokenFetchResult
{
    /// <summary>
    /// How the exchange resolved.
    /// </summary>
    public RelayTokenFetchOutcome Outcome { get; }

    /// <summary>The bearer credential plus its relay enrollment id — present only when
    /// <see cref="Outcome"/> is <see cref="RelayTokenFetchOutcome.Success"/>; <see langword="null"/>
    /// otherwise.</summary>
    public RelayConnectionTicket? Ticket { get; }

    /// <summary>
    /// Private so that only the four factories can build a result, which keeps the rule that a
    /// ticket exists exactly when the outcome is Success.
    /// </summary>
    private RelayTokenFetchResult(RelayTokenFetchOutcome outcome, RelayConnectionTicket? ticket)
    {
        Outcome = outcome;
        Ticket = ticket;
    }

    /// <summary>Exchange succeeded — 200 with a non-empty bearer and a valid relay
    /// enrollment id.</summary>
    /// <param name="token">The bearer credential.</param>
    /// <param name="relayInstallationId">The 32-hex relay enrollment label from the response.</param>
    public static RelayTokenFetchResult Success(string token, string relayInstallationId) =>
        new(RelayTokenFetchOutcome.Success, new RelayConnectionTicket(token, relayInstallationId));

    /// <summary>The connection credential itself failed (marked 401) — the credential, never
    /// the licence, is what was rejected.</summary>
    public static RelayTokenFetchResult CredentialRejected() =>
        new(RelayTokenFetchOutcome.CredentialRejected, null);

    /// <summary>The backend refused authorization (403).</summary>
    public static RelayTokenFetchResult AuthorizationDenied() =>
        new(RelayTokenFetchOutcome.AuthorizationDenied, null);

    /// <summary>Real failure to fetch — network error, unmarked 401, any other non-2xx
    /// status, or a malformed body.</summary>
    public static RelayTokenFetchResult TransientFailure() =>
        new(RelayTokenFetchOutcome.TransientFailure, null);
}
