/*
 * Classifies each AuthEvent by outcome through its Kind property.
 */
namespace Dalrotix.Api.Auth.Abstractions;

public enum AuthEventKind
{
    Success,
    Failed,
    Denied,
    CredentialsPurged
}
