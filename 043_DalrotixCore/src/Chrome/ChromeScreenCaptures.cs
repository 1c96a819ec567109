namespace Dalrotix.Core.Chrome
{
    /// <summary>
    /// One row of the ChromeScreenCaptures table: the page's screenshots, as base64 JPEG.
    /// </summary>
    public class ChromeScreenCaptures
    {
        public long UrlHash { get; set; }

        public string Base64MobileScreenCapture { get; set; }

        public string Base64DesktopScreenCapture { get; set; }
    }
}
