/*
 * Reports whether a Google authorization finished, and any error.
 */
namespace Dalrotix.Core.Api.Internal.Models;

public sealed record GoogleAuthorizationStatusResponse
{
    public bool Finished { get; init; }
    public string Error { get; init; }
}
