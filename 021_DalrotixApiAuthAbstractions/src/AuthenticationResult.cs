namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Outcome of attempting to resolve an <see cref="AuthCredential"/> into an <see cref="AuthPrincipal"/>.
/// </summary>
/// <param name="IsAuthenticated">True when the credential was valid and the principal resolved successfully.</param>
/// <param name="Principal">Populated when <paramref name="IsAuthenticated"/> is true; null on failure.</param>
/// <param name="ErrorCode">
/// Machine-readable error code from <see cref="AuthErrorCodes"/> when authentication fails.
/// Null on success.
/// </param>
public sealed record AuthenticationResult(bool IsAuthenticated, AuthPrincipal? Principal, string? ErrorCode)
{
    /// <summary>Creates a successful result wrapping the resolved <paramref name="principal"/>.</summary>
    public static AuthenticationResult Success(AuthPrincipal principal) =>
        new(IsAuthenticated: true, Principal: principal, ErrorCode: null);

    /// <summary>Creates a failed result with a machine-readable <paramref name="errorCode"/>.</summary>
    public static AuthenticationResult Failure(string errorCode) =>
        new(IsAuthenticated: false, Principal: null, ErrorCode: errorCode);
}
