using System;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    /// <summary>
    /// Represents sitemap referenced from robots.txt file.
    /// </summary>
    internal class Sitemap
    {
        /// <summary>
        /// Null when the sitemap line is not a valid URI. The raw text stays in Value.
        /// </summary>
        public Uri Url { get; private set; }
        public string Value { get; private set; }

        /// <summary>
        /// Create new instance of sitemap from raw robots.txt line.
        /// </summary>
        /// <param name="line">Line from robots.txt file.</param>
        public static Sitemap FromLine(Line line)
        {
            var sitemap = new Sitemap
                              {
                                  Value = line.Value
                              };

            // A malformed URL is not fatal, so one bad line cannot stop robots.txt parsing.
            try
            {
                sitemap.Url = Core.Utilities.UriUtilities.Create(line.Value);
            }
            catch (UriFormatException)
            {
            }

            return sitemap;
        }
    }
}
