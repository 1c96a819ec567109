/*
 * User-agent strings for the program's requests; Settings.SetupDefaults takes the desktop or
 * mobile one as DefaultUserAgent and recognises stored copies by the URL marker both contain.
 */
namespace Dalrotix.Configuration
{
    public class WebsiteAuditorConstants
    {
        public const string CurrentChromeVersion = "117.0.5938.88";
        public const string DalrotixServerUserAgent = "Dalrotix-Server/Webhooks";
        /// <summary>
        /// Being const, these values are compiled into referencing assemblies, which must be
        /// rebuilt to see a change.
        /// </summary>
        public const string DalrotixDesktopUserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.com)";
        public const string DalrotixMobileUserAgent = "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://dalrotix.com";
        public const string DalrotixRobotsDotTextUserAgent = "dalrotix";
    }
}
