namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// How the caller authenticated for a given request.
/// </summary>
public enum AuthCredentialKind
{
    /// <summary>
    /// None is the default value, used when no credential was presented.
    /// </summary>
    None,
    ApiKey,
    Bearer
}
