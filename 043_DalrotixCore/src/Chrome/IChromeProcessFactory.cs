/*
 * Builds a browser process from a port, headless mode, temp directory and optional proxy.
 */
namespace Dalrotix.Core.Chrome
{
    public interface IChromeProcessFactory
    {
        IChromeProcess Create(int port, bool headless, string tempDirectoryPath, string proxyHost = null, int proxyPort = 0);
    }
}
