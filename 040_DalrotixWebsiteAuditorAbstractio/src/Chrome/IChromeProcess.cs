/*
 * Contract for running a Chrome process, launched headless unless told otherwise.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Chrome;

public interface IChromeProcess
{
    bool IsRunning { get; }
    void LaunchNewChromeInstance(bool headless = true);
    void RestartIfNeeded();
}
