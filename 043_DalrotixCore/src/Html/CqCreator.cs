using CsQuery;

namespace Dalrotix.Core.Html
{
    /// <summary>
    /// Parses whole documents with comments dropped, so selectors never see comment nodes.
    /// </summary>
    internal static class CqCreator
    {
        static CqCreator()
        {
        }

        /// <summary>
        /// Create a CQ object using the provided HTML code.
        /// </summary>
        /// <param name="html">The HTML to parse in as a string</param>
        /// <returns>CsQuery CQ object instance for processing</returns>
        public static CQ Create(string html)
        {
            // Document mode wraps fragments in html, head and body when the input lacks them.
            return CQ.Create(html,
                HtmlParsingMode.Document,
                HtmlParsingOptions.IgnoreComments,
                DocType.Default);
        }
    }
}
