/*
 * Chrome process contract: a running flag, a launch call that is headless by default, and a
 * conditional restart.
 */
#nullable enable

namespace Dalrotix.WebsiteAuditor.Abstractions.Chrome;

public interface IChromeProcess
{
	public bool IsRunning { get; }
	public void LaunchNewChromeInstance(bool headless = true);
	public void RestartIfNeeded();
}
