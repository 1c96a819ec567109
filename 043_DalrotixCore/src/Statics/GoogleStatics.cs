/*
 * Holds the Google OAuth client IDs and secrets and the API keys as internal read-only strings,
 * set once by the static initializer and shared across the assembly.
 */
namespace Dalrotix.Core.Statics;

public static class GoogleStatics
{
    /// <summary>
    /// string.Intern returns the pool's single instance for each value, so equal strings elsewhere
    /// share this reference.
    /// </summary>
    internal static readonly string CloudClientId = string.Intern("YOUR_CLOUD_CLIENT_ID");

    internal static readonly string CloudClientSecret = string.Intern("YOUR_CLOUD_CLIENT_SECRET");


    internal static readonly string DesktopClientId = string.Intern("YOUR_DESKTOP_CLIENT_ID");

    internal static readonly string DesktopClientSecret = string.Intern("YOUR_DESKTOP_CLIENT_SECRET");


    /// <summary>
    /// Sheets access has its own desktop client pair, separate from the general desktop pair.
    /// </summary>
    internal static readonly string DesktopSheetsClientId = string.Intern("YOUR_DESKTOP_SHEETS_CLIENT_ID");

    internal static readonly string DesktopSheetsClientSecret = string.Intern("YOUR_DESKTOP_SHEETS_CLIENT_SECRET");


    /// <summary>
    /// Desktop and mobile PageSpeed requests each read their own key.
    /// </summary>
    internal static readonly string DesktopPageSpeedApiKey = string.Intern("YOUR_DESKTOP_PAGESPEED_API_KEY");

    internal static readonly string MobilePageSpeedApiKey = string.Intern("YOUR_MOBILE_PAGESPEED_API_KEY");
    internal static readonly string MobileFriendlyTestApiKey = string.Intern("YOUR_MOBILE_FRIENDLY_TEST_API_KEY");
}
