/*
 * Outcome of a logout: whether it happened, and which of four cleanup steps failed.
 */
namespace Dalrotix.Core.Api.Internal;

public sealed class LogoutResult
{
	public bool LoggedOut { get; init; }
	public bool SessionStopFailed { get; init; }
	public bool RetirementFailed { get; init; }
	public bool DeactivationFailed { get; init; }
	public bool AccountLogoutFailed { get; init; }
}
