namespace Dalrotix.Core.Axe;

public enum AxeStatus
{
	/// <summary>
	/// NotAttempted is zero, so an unset status reads as not attempted.
	/// </summary>
	NotAttempted,
	InjectionFailed,
	EvaluationFailed,
	NoResponse,
	TimedOut,
	Succeeded,

	/// <summary>
	/// Axe injection is not implemented for the browser renderer.
	/// </summary>
	NotImplemented
}
