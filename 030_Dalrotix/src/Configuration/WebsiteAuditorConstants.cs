namespace Dalrotix.Configuration
{
    /// <summary>
    /// Provides constants used by the Website Auditor
    /// </summary>
    public class WebsiteAuditorConstants
    {
        /// <summary>
        /// Chrome version string used by the crawler.
        /// </summary>
        public const string CurrentChromeVersion = "117.0.5938.88";

        /// <summary>
        /// User agent to crawl with on Dalrotix Server.
        /// </summary>
        public const string DalrotixServerUserAgent = "Dalrotix-Server/Webhooks";

        /// <summary>
        /// User agent to crawl with on Dalrotix Desktop.
        /// </summary>
        public const string DalrotixDesktopUserAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://crawler.example)";
    
        /// <summary>
        /// User agent to crawl as a mobile device with on Dalrotix Desktop.
        /// </summary>
        public const string DalrotixMobileUserAgent = "Mozilla/5.0 (Linux; Android 6.0.1; Nexus 5X Build/MMB29P) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Mobile Safari/537.36 +https://crawler.example";

        /// <summary>
        /// User agent to use for Robots.txt
        /// </summary>
        /// <remarks>https://developers.google.com/search/reference/robots_txt#publish-information-about-your-crawler</remarks>
        public const string DalrotixRobotsDotTextUserAgent = "dalrotix";
    }
}
