/*
 * Parses a given HTML string into a CsQuery document, in document mode with default parsing
 * options.
 */
using CsQuery;

namespace Dalrotix.Core.Html
{
    internal class Highlighter
    {
        public void Highlight(string html)
        {
            CQ doc = CQ.Create(html,
                HtmlParsingMode.Document,
                HtmlParsingOptions.Default,
                DocType.Default);
        }
    }
}
