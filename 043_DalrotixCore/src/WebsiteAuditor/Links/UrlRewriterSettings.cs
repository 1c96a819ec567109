/*
 * Holds URL rewriting options: dropping all query parameters or a named list of them, and
 * lowercasing URIs.
 */
namespace Dalrotix.Core.WebsiteAuditor.Links
{
    public sealed class UrlRewriterSettings
    {
        public bool RemoveAllParameters { get; set; }

        /// <summary>
        /// Starts as an empty list, never null.
        /// </summary>
        public List<string> ParametersToRemove { get; set; } = [];

        public bool LowerCaseUris { get; set; }
    }
}
