namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Raw credential extracted from an HTTP request by <c>AuthMiddleware</c>.
/// The middleware passes this to the appropriate <see cref="IPrincipalResolver"/>.
/// </summary>
/// <param name="Kind">Whether the credential is a bearer JWT or an API key.</param>
/// <param name="RawValue">The raw string value as extracted from the header value.</param>
public sealed record AuthCredential(AuthCredentialKind Kind, string RawValue);
