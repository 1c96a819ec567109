namespace Dalrotix.Core.Chrome;

/// <summary>
/// Redownload is zero, so a default-initialised decision asks for a fresh download.
/// </summary>
public enum RecoveryDecision
{
	/// <summary>Caller should initiate a fresh download / repair.</summary>
	Redownload,

	/// <summary>Caller should present the existing SetupIncomplete screen without downloading.</summary>
	SkipRecentAttempt,

	/// <summary>Caller should present the ReinstallRequired screen — budget consumed.</summary>
	ExhaustedBudget,
}
