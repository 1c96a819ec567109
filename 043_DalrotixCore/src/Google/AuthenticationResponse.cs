/*
 * Holds a Google sign-in outcome: finished and authenticated flags, the resulting account, and any
 * error.
 */
namespace Dalrotix.Core.Google;

public sealed class AuthenticationResponse
{
    public bool IsFinished { get; set; }

    public bool IsAuthenticated { get; set; }

    public GoogleAccount GoogleAccount { get; set; }

    public string Error { get; set; }
}
