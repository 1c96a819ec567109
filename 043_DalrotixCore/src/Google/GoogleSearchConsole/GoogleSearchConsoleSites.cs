/*
 * Sites list, holding each entry's URL and permission level.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    public sealed class GoogleSearchConsoleSites
    {
        public List<SiteUrlAndPermissionLevel> SiteEntry { get; set; }

        /// <summary>
        /// One entry of the list, kept apart from GoogleSearchConsoleSite and without its display
        /// URL or selection flag.
        /// </summary>
        public sealed class SiteUrlAndPermissionLevel
        {
            public string SiteUrl { get; set; }
            public string PermissionLevel { get; set; }
        }
    }
}
