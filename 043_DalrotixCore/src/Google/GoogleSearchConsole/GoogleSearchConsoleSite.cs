/*
 * A Search Console site entry with its URL, display URL, permission level and a selection flag.
 */
namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    public class GoogleSearchConsoleSite
    {
        public string SiteUrl { get; set; }
        public string DisplaySiteUrl { get; set; }
        public string PermissionLevel { get; set; }
        public bool Selected { get; set; }
    }
}
