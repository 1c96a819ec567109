/*
 * Fixes which PuppeteerSharp browser flavour and build are used, and the process name to look for,
 * filling these shared static fields once when the static constructor runs. With Browser set to
 * ChromeHeadlessShell, the tag resolves to Stable and the process name to chrome-headless-shell on
 * every operating system.
 */
using PuppeteerSharp;

namespace Dalrotix.Core.Chrome;

internal static class ChromeProcessDefaults
{
    internal static SupportedBrowser Browser;
    internal static BrowserTag BrowserTag;
    internal static string BuildId;
    internal static string ProcessName;

    static ChromeProcessDefaults()
    {
        BuildId = GetBuildId();
        DefaultBrowserSettings();
    }

    private static void DefaultBrowserSettings()
    {
        // Browser must be assigned first, because GetBrowserTag and GetProcessName both read it.
        Browser     = GetSupportedBrowser();
        BrowserTag  = GetBrowserTag();
        BuildId     = GetBuildId();
        ProcessName = GetProcessName();
    }

    private static SupportedBrowser GetSupportedBrowser()
    {
        return SupportedBrowser.ChromeHeadlessShell;
    }

    private static BrowserTag GetBrowserTag()
    {
        if (Browser == SupportedBrowser.Chromium)
            return BrowserTag.Latest;
        
        return BrowserTag.Stable;
    }

    public static string GetBuildId()
    {
        return ChromeBuildId.Value;
    }

    private static string GetProcessName()
    {
        // The headless shell check comes before the OS check, so "chrome" on Windows is returned
        // only for the other browser kinds.
        if (Browser == SupportedBrowser.ChromeHeadlessShell)
            return "chrome-headless-shell";
        if (OperatingSystem.IsWindows())
            return "chrome";
        if (Browser == SupportedBrowser.Chromium)
            return "Chromium";
        return "Google Chrome for Testing";
    }
}
