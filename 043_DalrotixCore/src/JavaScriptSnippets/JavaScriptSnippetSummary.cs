using System.Collections.Generic;

namespace Dalrotix.Core.JavaScriptSnippets
{
    /// <summary>
    /// One snippet that has results in the audit; the header and column names are taken from the
    /// matching snippet item of the crawl settings.
    /// </summary>
    public class JavaScriptSnippetSummary
    {
        public int KeyHash { get; set; }
        public string ColumnHeader { get; set; }
        public List<string> ColumnNames { get; set; }
    }
}
